/*
 * Provides the shared, data-contract-serializable base for clip sources: identity, active
 * resolution, rendering adjustments, titling overrides, thumbnail settings, status, and edit and
 * notes metadata. Each setter stores its value and raises PropertyChanged with the property name
 * only when the value actually differs, so listeners see one notification per real change. Each
 * Source owns a TitlingConfigurationOverrides object and re-raises that object's change events as
 * a "TitlingOverrides" change. CopyFrom is the single copying path: the copy constructor and Clone
 * both go through it, and subclasses extend it by overriding. Equals compares either identity and
 * resolution only, or all the simple-valued properties that CopyFrom copies.
 */
using System;
using System.Runtime.Serialization;
using Calrevel;


namespace ValreTro.Common
{
    /// <summary>
    /// Used by Source.ThumbnailRefreshInterval; the members take the implicit values 0 to 3 in
    /// declaration order, so an unset field reads as TwelveHours.
    /// </summary>
    public enum ThumbnailRefreshInterval
    {
        TwelveHours,
        TwentyFourHours,
        WeekDays,
        Manually,
    }

    /// <summary>
    /// Metadata about Ubi clips that is needed by most clients.
    /// </summary>
    [DataContract]
    public abstract class Source : PropertyChangedBase, ICloneable
    {
        /// <summary>
        /// The DataMember attribute is on this backing field, not on the TitleText property, so
        /// serialization reads and writes the field directly without going through the setter or
        /// raising a change notification.
        /// </summary>
        [DataMember]
        private string titleText;

        /// <summary>
        /// Not marked as a data member, so it is not stored; each concrete subclass supplies the
        /// value.
        /// </summary>
        public abstract SourceType Type { get; }

        /// <summary>
        /// Objects built through the constructors start with -1; like the other field initializers,
        /// this applies only to objects built that way.
        /// </summary>
        private int id = -1;

        [DataMember]
        public int ID
        {
            get { return this.id; }
            // The value is compared before it is stored, so reassigning the same ID raises no
            // PropertyChanged; every property below follows the same compare-then-notify pattern.
            set
            {
                if (this.id != value)
                {
                    this.id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        /// <summary>
        /// Also starts at -1 and is checked by Equals only when the full comparison is requested.
        /// </summary>
        private int groupID = -1;
        [DataMember]
        public int GroupID
        {
            get { return this.groupID; }
            set
            {
                if (this.groupID != value)
                {
                    this.groupID = value;
                    OnPropertyChanged("GroupID");
                }
            }
        }

        private string name;
        [DataMember]
        public string Name
        {
            get { return this.name; }
            set
            {
                // Strings compare by value here, so assigning an equal string from a different
                // instance raises nothing, and null to null is also no change.
                if (this.name != value)
                {
                    this.name = value;
                    OnPropertyChanged("Name");
                }
            }
        }


        /// <summary>
        /// The default active size is 1920 by 1080; GetAspectRatio divides these two fields, giving
        /// 1920 / 1080 = 1.7778 for the defaults.
        /// </summary>
        private int hActive = 1920;
        [DataMember]
        public int HActive
        {
            get { return this.hActive; }
            set
            {
                if (this.hActive != value)
                {
                    this.hActive = value;
                    OnPropertyChanged("HActive");
                }
            }
        }

        private int vActive = 1080;
        [DataMember]
        public int VActive
        {
            get { return this.vActive; }
            set
            {
                if (this.vActive != value)
                {
                    this.vActive = value;
                    OnPropertyChanged("VActive");
                }
            }
        }

        /// <summary>
        /// Text that can be displayed stepped on top of a clip.  Particularly useful for multizone.
        /// </summary>
        public string TitleText
        {
            get { return this.titleText; }
            set
            {
                if (this.titleText != value)
                {
                    this.titleText = value;
                    OnPropertyChanged("TitleText");
                }
            }
        }


        /// <summary>
        /// Here 1 is the neutral multiplier. None of the adjustment setters check the Range
        /// attribute: any double, including one outside the range, is stored and notified.
        /// </summary>
        private double brightness = 1;

        /// <summary>
        /// Brightness adjustment value to apply to the content when rendering.  
        /// Multiplier, 2 is twice as bright, 0 cuts all light, 1 is normal.
        /// </summary>
        [Range(0.0, 2.0, 1d)]
        [DataMember]
        public double Brightness
        {
            get { return this.brightness; }
            set
            {
                // Doubles compare exactly, so a value that differs only in its last bits still
                // counts as a change and notifies.
                if (this.brightness != value)
                {
                    this.brightness = value;
                    OnPropertyChanged("Brightness");
                }
            }
        }

        private double contrast = 1;

        /// <summary>
        /// Contrast adjustment value to apply to the content when rendering.  
        /// Multiplier, 2 is twice as much contrast, 0 removes all contrast.
        /// </summary>
        [Range(0.0, 2.5, 1d)]
        [DataMember]
        public double Contrast
        {
            get { return this.contrast; }
            set
            {
                if (this.contrast != value)
                {
                    this.contrast = value;
                    OnPropertyChanged("Contrast");
                }
            }
        }

        /// <summary>
        /// Hue is a displacement rather than a multiplier, so its neutral value is 0, not 1.
        /// </summary>
        private double hue = 0;

        /// <summary>
        /// Hue adjustment value to apply to the content when rendering.  
        /// Degrees displacement on the hue wheel, -180 to 180 degrees.
        /// </summary>
        [Range(-180.0, 180.0, 0.0)]
        [DataMember]
        public double Hue
        {
            get { return this.hue; }
            set
            {
                if (this.hue != value)
                {
                    this.hue = value;
                    OnPropertyChanged("Hue");
                }
            }
        }

        private double saturation = 1;

        /// <summary>
        /// Saturation adjustment value to apply to the content when rendering.  
        /// Multiplier, 2 is twice as much saturation, 0 is grey.
        /// </summary>
        [Range(0.0, 2.0, 1d)]
        [DataMember]
        public double Saturation
        {
            get { return this.saturation; }
            set
            {
                if (this.saturation != value)
                {
                    this.saturation = value;
                    OnPropertyChanged("Saturation");
                }
            }
        }

        private double gamma = 1;


        /// <summary>
        /// Gamma adjustment value to apply to the content when rendering.  
        /// </summary>
        [Range(0.0, 3.0, 1d)]
        [DataMember]
        public double Gamma
        {
            get { return this.gamma; }
            set
            {
                if (this.gamma != value)
                {
                    this.gamma = value;
                    OnPropertyChanged("Gamma");
                }
            }
        }


        /// <summary>
        /// The constructors replace this null at once, so a constructed Source starts with a fresh
        /// overrides object.
        /// </summary>
        private TitlingConfigurationOverrides titlingOverrides = null;

        [DataMember]
        public TitlingConfigurationOverrides TitlingOverrides
        {
            get
            {
                return titlingOverrides;
            }
            set
            {
                // The handler moves from the old object to the new one before the notification
                // fires, so only the currently held overrides can raise TitlingOverrides changes
                // here; without the unsubscribe, a replaced object would keep reporting into this
                // Source.
                if (titlingOverrides != value)
                {
                    if (titlingOverrides != null)
                    {
                        titlingOverrides.PropertyChanged -= 
                            new System.ComponentModel.PropertyChangedEventHandler(TitlingOverrides_PropertyChanged);
                    }
                    this.titlingOverrides = value;
                    // Null is allowed; it leaves the Source with no overrides and no subscription.
                    if (titlingOverrides != null)
                    {
                        titlingOverrides.PropertyChanged += 
                            new System.ComponentModel.PropertyChangedEventHandler(TitlingOverrides_PropertyChanged);
                    }
                    OnPropertyChanged("TitlingOverrides");
                }
            }
        }

        private string thumbnailFileName;

        [DataMember]
        public virtual string ThumbnailFileName
        {
            get { return this.thumbnailFileName; }
            set
            {
                if (this.thumbnailFileName != value)
                {
                    this.thumbnailFileName = value;
                    OnPropertyChanged("ThumbnailFileName");
                }
            }
        }
        /// <summary>
        /// Re-raises any property change of the owned overrides object as a change of
        /// TitlingOverrides itself, so listeners need not subscribe to the nested object; the
        /// sender and the inner property name are dropped.
        /// </summary>
        public void TitlingOverrides_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged("TitlingOverrides");
        }

        /// <summary>
        /// No initializer, so the default is the enum's zero value, TwelveHours.
        /// </summary>
        private ThumbnailRefreshInterval thumbnailRefreshInterval;

        [DataMember]
        public ThumbnailRefreshInterval ThumbnailRefreshInterval
        {
            get { return this.thumbnailRefreshInterval; }
            set
            {
                if (this.thumbnailRefreshInterval != value)
                {
                    this.thumbnailRefreshInterval = value;
                    OnPropertyChanged("ThumbnailRefreshInterval");
                }
            }
        }

        private SourceStatus sourceStatus = SourceStatus.Healthy;

        [DataMember]
        [Calrevel.Runtime.Serialization.RegularXmlSerializable(false)]
        public SourceStatus SourceStatus
        {
            get { return this.sourceStatus; }
            set
            {
                if (this.sourceStatus != value)
                {
                    this.sourceStatus = value;
                    OnPropertyChanged("SourceStatus");
                }
            }
        }

        private int defaultTreatmentID = -1;

        /// <summary>
        /// Gets or sets the default treatment id.
        /// </summary>
        /// <value>The default treatment id.</value>
        [DataMember]
        public int DefaultTreatmentID
        {
            get { return this.defaultTreatmentID; }
            set
            {
                if (this.defaultTreatmentID != value)
                {
                    this.defaultTreatmentID = value;
                    OnPropertyChanged("DefaultTreatmentID");
                }
            }
        }

        /// <summary>
        /// Stamped with the current UTC time at construction; CopyFrom and deserialization
        /// overwrite it.
        /// </summary>
        private DateTime createdDate = DateTime.UtcNow;

        [DataMember]
        public DateTime CreatedDate
        {
            get { return this.createdDate; }
            set
            {
                if (this.createdDate != value)
                {
                    this.createdDate = value;
                    OnPropertyChanged("CreatedDate");
                }
            }
        }

        /// <summary>
        /// No initializer, so the value stays DateTime.MinValue until it is assigned.
        /// </summary>
        private DateTime lastEditedTime;

        [DataMember]
        public DateTime LastEditedTime
        {
            get { return this.lastEditedTime; }
            set
            {
                if (this.lastEditedTime != value)
                {
                    this.lastEditedTime = value;
                    OnPropertyChanged("LastEditedTime");
                }
            }
        }

        private int lastEditedUserID = -1;

        [DataMember]
        public int LastEditedUserID
        {
            get { return this.lastEditedUserID; }
            set
            {
                if (this.lastEditedUserID != value)
                {
                    this.lastEditedUserID = value;
                    OnPropertyChanged("LastEditedUserID");
                }
            }
        }

        private DateTime lastUsedTime;

        [DataMember]
        public DateTime LastUsedTime
        {
            get { return this.lastUsedTime; }
            set
            {
                if (this.lastUsedTime != value)
                {
                    this.lastUsedTime = value;
                    OnPropertyChanged("LastUsedTime");
                }
            }
        }

        private string notes;

        [DataMember]
        public string Notes
        {
            get { return this.notes; }
            set
            {
                if (this.notes != value)
                {
                    this.notes = value;
                    OnPropertyChanged("Notes");
                }
            }
        }

        private int notesUserID = -1;

        [DataMember]
        public int NotesUserID
        {
            get { return this.notesUserID; }
            set
            {
                if (this.notesUserID != value)
                {
                    this.notesUserID = value;
                    OnPropertyChanged("NotesUserID");
                }
            }
        }

        private DateTime notesDateTime;

        [DataMember]
        public DateTime NotesDateTime
        {
            get { return this.notesDateTime; }
            set
            {
                if (this.notesDateTime != value)
                {
                    this.notesDateTime = value;
                    OnPropertyChanged("NotesDateTime");
                }
            }
        }

        public Source()
        {
            // Assigning through the property setter attaches the change handler and gives CopyFrom
            // an existing object to copy into.
            TitlingOverrides = new TitlingConfigurationOverrides();
        }
        public Source(Source copyFrom)
            : this()
        {
            CopyFrom(copyFrom);
        }

        /// <summary>
        /// Every value goes through its property setter, so each differing value raises its own
        /// PropertyChanged on this instance. copyFrom must not be null, because its members are
        /// read without a check.
        /// </summary>
        public virtual void CopyFrom(Source copyFrom)
        {
            ID = copyFrom.ID;
            GroupID = copyFrom.GroupID;
            Name = copyFrom.Name;
            HActive = copyFrom.HActive;
            VActive = copyFrom.VActive;
            TitleText = copyFrom.TitleText;
            Brightness = copyFrom.Brightness;
            Contrast = copyFrom.Contrast;
            Hue = copyFrom.Hue;
            Saturation = copyFrom.Saturation;
            Gamma = copyFrom.Gamma;
            ThumbnailFileName = copyFrom.ThumbnailFileName;
            ThumbnailRefreshInterval = copyFrom.ThumbnailRefreshInterval;
            DefaultTreatmentID = copyFrom.DefaultTreatmentID;
            SourceStatus = copyFrom.SourceStatus;
            CreatedDate = copyFrom.CreatedDate;
            LastEditedTime = copyFrom.LastEditedTime;
            LastEditedUserID = copyFrom.LastEditedUserID;
            LastUsedTime = copyFrom.LastUsedTime;
            Notes = copyFrom.Notes;
            NotesUserID = copyFrom.NotesUserID;
            NotesDateTime = copyFrom.NotesDateTime;
            // Three cases: a source without overrides clears this one's, a missing local object is
            // replaced by a fresh copy, and otherwise the existing object is updated in place.
            if (copyFrom.titlingOverrides == null)
            {
                TitlingOverrides = null;
            }
            else if (TitlingOverrides == null)
            {
                TitlingOverrides = new TitlingConfigurationOverrides(copyFrom.titlingOverrides);
            }
            else
            {
                // Copying into the existing object keeps its subscription, so each changed titling
                // value surfaces here as a TitlingOverrides notification; the overrides' own
                // CopyFrom also copies their flags.
                TitlingOverrides.CopyFrom(copyFrom.TitlingOverrides);
            }
        }

        /// <summary>
        /// Sealed, so the full comparison stays the default equality for every subclass; subclasses
        /// adjust the two-argument overload instead.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            return Equals(obj, true);
        }
        /// <summary>
        /// Null or a non-Source gives false. With compareDynamicWallProperties false, only ID,
        /// Name, HActive and VActive must match; for example, two sources sharing ID, name and a
        /// 1920x1080 size but differing in Brightness are equal in that mode and unequal in full
        /// mode.
        /// </summary>
        public virtual bool Equals(object obj, bool compareDynamicWallProperties)
        {
            Source clip = obj as Source;
            if (clip == null)
            {
                return false;
            }

            if (this.ID != clip.ID)
            {
                return false;
            }
            if (this.Name != clip.Name)
            {
                return false;
            }
            if (this.HActive != clip.HActive)
            {
                return false;
            }
            if (this.VActive != clip.VActive)
            {
                return false;
            }
            if (compareDynamicWallProperties)
            {
                if (this.GroupID != clip.GroupID)
                {
                    return false;
                }
                if (this.TitleText != clip.TitleText)
                {
                    return false;
                }
                // Exact double comparison, so values that differ only slightly after arithmetic
                // make the sources unequal.
                if (this.Brightness != clip.Brightness)
                {
                    return false;
                }
                if (this.Contrast != clip.Contrast)
                {
                    return false;
                }
                if (this.Hue != clip.Hue)
                {
                    return false;
                }
                if (this.Saturation != clip.Saturation)
                {
                    return false;
                }
                if (this.Gamma != clip.Gamma)
                {
                    return false;
                }
                if (clip.ThumbnailFileName != this.ThumbnailFileName)
                {
                    return false;
                }
                if (clip.ThumbnailRefreshInterval != this.ThumbnailRefreshInterval)
                {
                    return false;
                }
                if (this.DefaultTreatmentID != clip.DefaultTreatmentID)
                {
                    return false;
                }
                if (this.SourceStatus != clip.SourceStatus)
                {
                    return false;
                }
                if (this.CreatedDate != clip.CreatedDate)
                {
                    return false;
                }
                if (this.LastEditedTime != clip.LastEditedTime)
                {
                    return false;
                }
                if (this.LastEditedUserID != clip.LastEditedUserID)
                {
                    return false;
                }
                if (this.LastUsedTime != clip.LastUsedTime)
                {
                    return false;
                }
                if (this.Notes != clip.Notes)
                {
                    return false;
                }
                if (this.NotesUserID != clip.NotesUserID)
                {
                    return false;
                }
                if (this.NotesDateTime != clip.NotesDateTime)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public virtual object Clone()
        {
            // Uses the runtime type, so a subclass gets an instance of its own type;
            // GetConstructor with EmptyTypes finds only a public parameterless constructor.
            var ctor = this.GetType().GetConstructor(System.Type.EmptyTypes);
            if (ctor == null)
            {
                // The result is null when the runtime type has no such constructor, so callers
                // must allow for a null clone.
                return null;
            }
            var clone = ctor.Invoke(null) as Source;
            if (clone != null)
            {
                // CopyFrom is virtual, so a subclass override also copies that subclass's own
                // values into the clone.
                clone.CopyFrom(this);
            }
            return clone;
        }

        public override string ToString()
        {
            // Returns the raw name, which is null until Name is set.
            return name;
        }

        /// <summary>
        /// Width divided by height of the active area; for example, 1280 and 720 give 1280 / 720 =
        /// 1.7778. Negative sizes are not checked and pass straight through.
        /// </summary>
        public virtual double GetAspectRatio()
        {
            // A zero in either dimension would give 0 or a division by zero, so the case is logged
            // at error level and a fixed fallback is returned. The float literal widens to a
            // double that is close to, but not exactly, 1.777.
            if (hActive == 0 || vActive == 0)
            {
                FENVAVEL.Logging.TraceQueue.TraceOld(this, FENVAVEL.Logging.TracingLevel.ERROR, "HActive or VActive is 0 for {0} (ID {1})", name, id);
                return 1.777f;
            }
            return (double)hActive / (double)vActive;
        }
    }
}
