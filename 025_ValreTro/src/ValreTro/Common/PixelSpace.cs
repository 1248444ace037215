/*
 * Holds the persisted settings of a pixel space (size, background, titling, template output
 * layout, source width rules and edit metadata) as a data contract whose setters raise change
 * notifications. Every setter stores a new value and notifies only when the value differs from the
 * current one. A nested TitlingConfiguration is created by the constructor, and its own change
 * events are re-raised as a "Titling" change on this object. CopyFrom, the two Equals overloads
 * and the Serialize/Deserialize pair each walk the same properties in a fixed order. Serialize and
 * Deserialize must keep exactly matching field order and widths, because the byte stream carries
 * no field tags.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using Calrevel.Common;
using System.Windows;
using System.Runtime.Serialization;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera;
using Calrevel.IO;
using Calrevel.Runtime.Serialization;
using Calrevel;

namespace ValreTro.Common
{
    [DataContract]
    public class PixelSpace : PropertyChangedBase
    {
        /// <summary>
        /// Output counts start at 1 rather than 0, so a new object describes a single output in
        /// each direction.
        /// </summary>
        private int templatehorizontalOutputCount = 1;
        [DataMember]
        public int TemplateHorizontalOutputCount
        {
            get
            {
                return templatehorizontalOutputCount;
            }
            set
            {
                // Every setter in this class follows this pattern: no event is raised when the
                // same value is assigned again, so CopyFrom notifies only for the properties it
                // actually changes.
                if (templatehorizontalOutputCount != value)
                {
                    templatehorizontalOutputCount = value;
                    OnPropertyChanged("TemplateHorizontalOutputCount");
                }
            }
        }

        int templateVerticalOutputCount = 1;
        [DataMember]
        public int TemplateVerticalOutputCount
        {
            get
            {
                return templateVerticalOutputCount;
            }
            set
            {
                if (templateVerticalOutputCount != value)
                {
                    templateVerticalOutputCount = value;
                    OnPropertyChanged("TemplateVerticalOutputCount");
                }
            }
        }

        /// <summary>
        /// Null means no template configuration; CopyFrom builds a new instance from the source's
        /// instead of sharing the reference.
        /// </summary>
        private OutputConfigUbi templateOutputConfig = null;
        [DataMember]
        public OutputConfigUbi TemplateOutputConfig 
        {
            get
            {
                return templateOutputConfig;
            }
            set
            {
                if(templateOutputConfig != value)
                {
                    templateOutputConfig = value; 
                    OnPropertyChanged("TemplateOutputConfig");
                }
            }
        }

        private FactoryOutputFormat factoryOutputConfig;
        [DataMember]
        public FactoryOutputFormat FactoryOutputConfig 
        {
            get
            {
                return factoryOutputConfig;
            }
            set
            {
                if (factoryOutputConfig != value)
                {
                    factoryOutputConfig = value;
                    OnPropertyChanged("FactoryOutputConfig");
                }
            }
        }

        private bool useReducedBlanking = false;
        [DataMember]
        public bool UseReducedBlanking
        {
            get
            {
                return useReducedBlanking;
            }
            set
            {
                if (useReducedBlanking != value)
                {
                    useReducedBlanking = value;
                    OnPropertyChanged("UseReducedBlanking");
                }
            }
        }

        private DateTime createdDate;
        [DataMember]
        public DateTime CreatedDate
        {
            get
            {
                return createdDate;
            }
            set
            {
                if (createdDate != value)
                {
                    createdDate = value;
                    OnPropertyChanged("CreatedDate");
                }
            }
        }

        /// <summary>
        /// User and identity fields (this one, WallManagerUserID, ID and GroupID) start at -1
        /// rather than 0 until a real value is assigned.
        /// </summary>
        private int lastEditedByUser = -1;
        [DataMember]
        public int LastEditedByUser
        {
            get
            {
                return lastEditedByUser;
            }
            set
            {
                if (lastEditedByUser != value)
                {
                    lastEditedByUser = value;
                    OnPropertyChanged("LastEditedByUser");
                }
            }
        }

        private DateTime lastEditedTime;
        [DataMember]
        public DateTime LastEditedTime
        {
            get
            {
                return lastEditedTime;
            }
            set
            {
                if (lastEditedTime != value)
                {
                    lastEditedTime = value;
                    OnPropertyChanged("LastEditedTime");
                }
            }
        }

        private int wallManagerUserID = -1;
        [DataMember]
        public int WallManagerUserID
        {
            get
            {
                return wallManagerUserID;
            }
            set
            {
                if (wallManagerUserID != value)
                {
                    wallManagerUserID = value;
                    OnPropertyChanged("WallManagerUserID");
                }
            }
        }

        private string notes;
        [DataMember]
        public string Notes
        {
            get
            {
                return notes;
            }
            set
            {
                if(notes != value)
                {
                    notes = value;
                    OnPropertyChanged("Notes");
                }
            }
        }

        /// <summary>
        /// ID is written by Serialize, but GroupID below is not, so GroupID does not survive a
        /// Serialize/Deserialize round trip.
        /// </summary>
        private int id = -1;
        [DataMember]
        public int ID
        {
            get { return id; }
            set
            {
                if(id != value)
                {
                    id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        private int groupID = -1;
        [DataMember]
        public int GroupID
        {
            get { return groupID; }
            set 
            {
                if (groupID != value)
                {
                    groupID = value;
                    OnPropertyChanged("GroupID");
                }
            }
        }

        private string name;
        [DataMember]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if(name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Size holds doubles, but Serialize writes each dimension as an int, so fractional sizes
        /// lose their fraction on the wire.
        /// </summary>
        private Size size;
        [DataMember]
        public Size Size
        {
            get
            {
                return size;
            }
            set
            {
                if(size != value)
                {
                    size = value;
                    OnPropertyChanged("Size");
                }
            }
        }

        private string background;
        [DataMember]
        public string Background
        {
            get
            {
                return background;
            }
            set
            {
                if(background != value)
                {
                    background = value;
                    OnPropertyChanged("Background");
                }
            }
        }

        private bool isNativeSourceWidthOverridden = false;
        [DataMember]
        public bool IsNativeSourceWidthOverridden
        {
            get
            {
                return isNativeSourceWidthOverridden;
            }
            set
            {
                if (isNativeSourceWidthOverridden != value)
                {
                    isNativeSourceWidthOverridden = value;
                    OnPropertyChanged("IsNativeSourceWidthOverridden");
                }
            }
        }

        bool isDefaultSourceWidthAbsolute = false;
        [DataMember]
        public bool IsDefaultSourceWidthAbsolute
        {
            get
            {
                return isDefaultSourceWidthAbsolute;
            }
            set
            {
                if (isDefaultSourceWidthAbsolute != value)
                {
                    isDefaultSourceWidthAbsolute = value;
                    OnPropertyChanged("IsDefaultSourceWidthAbsolute");
                }
            }
        }

        /// <summary>
        /// The DefaultValue attribute does not assign anything; the 0.25f initializer does, so the
        /// two must be kept in step by hand.
        /// </summary>
        private float defaultSourceWidth = 0.25f;
        [DataMember]
        [DefaultValue(0.25)]
        public float DefaultSourceWidth
        {
            get
            {
                return defaultSourceWidth;
            }
            set
            {
                if(defaultSourceWidth != value)
                {
                    defaultSourceWidth = value;
                    OnPropertyChanged("DefaultSourceWidth");
                }
            }
        }

        ImageStretchMode backgroundStretch = ImageStretchMode.Fill;
        [DataMember]
        public ImageStretchMode BackgroundStretch
        {
            get
            {
                return backgroundStretch;
            }
            set
            {
                if(backgroundStretch != value)
                {
                    backgroundStretch = value;
                    OnPropertyChanged("BackgroundStretch");
                }
            }
        }

        private HorizontalAlignment backgroundHAlign = HorizontalAlignment.Center;
        [DataMember]
        public HorizontalAlignment BackgroundHAlign
        {
            get { return backgroundHAlign; }
            set
            {
                if (backgroundHAlign != value)
                {
                    backgroundHAlign = value;
                    OnPropertyChanged("BackgroundHAlign");
                }
            }
        }

        private VerticalAlignment backgroundVAlign = VerticalAlignment.Center;
        [DataMember]
        public VerticalAlignment BackgroundVAlign
        {
            get { return backgroundVAlign; }
            set
            {
                if (backgroundVAlign != value)
                {
                    backgroundVAlign = value;
                    OnPropertyChanged("BackgroundVAlign");
                }
            }
        }

        /// <summary>
        /// Black is the fill used until a colour is assigned.
        /// </summary>
        System.Windows.Media.Color backgroundColor = Colors.Black;
        [DataMember]
        public System.Windows.Media.Color BackgroundColor 
        {
            get
            {
                return backgroundColor;
            }
            set
            {
                if(backgroundColor != value)
                {
                    backgroundColor = value;
                    OnPropertyChanged("BackgroundColor");
                }
            }
        }

        private int audioFollowSourceID = -1;
        [DataMember]
        [RegularXmlSerializable(false)]
        public int AudioFollowSourceID
        {
            get
            {
                return audioFollowSourceID;
            }
            set
            {
                if(audioFollowSourceID != value)
                {
                    audioFollowSourceID = value;
                    OnPropertyChanged("AudioFollowSourceID");
                }
            }
        }

        private TitlingConfiguration titling;
        [DataMember]
        public TitlingConfiguration Titling
        {
            get
            {
                return titling;
            }
            set
            {
                // The old instance is unsubscribed before the reference is replaced; otherwise a
                // discarded TitlingConfiguration would keep raising "Titling" changes on this
                // object.
                if(titling != value)
                {
                    if(titling != null)
                        titling.PropertyChanged -= new PropertyChangedEventHandler(Titling_PropertyChanged);
                    titling = value;
                    // Null is accepted here, but Serialize, Deserialize and CopyFrom all
                    // dereference the titling object, so it must be non-null before they run.
                    if(titling != null)
                        titling.PropertyChanged += new PropertyChangedEventHandler(Titling_PropertyChanged);
                    OnPropertyChanged("Titling");
                }
            }
        }

        private byte[] backChannelMasterMac = null;
        [DataMember]
        [RegularXmlArrayAttribute(true, ValueType = typeof(byte))]
        public byte[] BackChannelMasterMac
        {
            get
            {
                // The stored array itself is returned, so a caller who edits its bytes changes
                // this object without any change event.
                return (byte[])backChannelMasterMac;
            }
            set
            {
                // Arrays compare by reference here, so assigning a different array with the same
                // bytes still counts as a change and raises the event.
                if (backChannelMasterMac != value)
                {
                    backChannelMasterMac = value;
                    OnPropertyChanged("BackChannelMasterMac");
                }
            }
        }

        /// <summary>
        /// Forwards any property change inside the titling configuration as a change of the Titling
        /// property, so listeners of this object see nested edits.
        /// </summary>
        public void Titling_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("Titling");
        }

        /// <summary>
        /// Creating Titling here, through the setter, both subscribes to its events and gives
        /// CopyFrom, Serialize and Deserialize a non-null object to work on.
        /// </summary>
        public PixelSpace()
        {
            Titling = new TitlingConfiguration();
        }

        /// <summary>
        /// Chaining to this() first ensures Titling exists before CopyFrom calls Titling.CopyFrom
        /// on it.
        /// </summary>
        public PixelSpace(PixelSpace copyFrom): this()
        {
            CopyFrom(copyFrom);
        }

        /// <summary>
        /// A null source leaves this object unchanged. Otherwise each value is assigned through its
        /// setter, so only the properties that differ raise change events.
        /// </summary>
        public virtual void CopyFrom(PixelSpace copyFrom)
        {
            if (copyFrom == null)
                return;
            ID = copyFrom.ID;
            GroupID = copyFrom.GroupID;
            Name = copyFrom.name;
            Size = copyFrom.Size;
            Background = copyFrom.Background;
            BackgroundColor = copyFrom.BackgroundColor;
            AudioFollowSourceID = copyFrom.AudioFollowSourceID;
            BackgroundStretch = copyFrom.BackgroundStretch;
            BackgroundHAlign = copyFrom.BackgroundHAlign;
            BackgroundVAlign = copyFrom.BackgroundVAlign;
            // Copies into the existing titling instance rather than replacing it, which keeps the
            // event subscription made in the constructor.
            Titling.CopyFrom(copyFrom.Titling);
            IsNativeSourceWidthOverridden = copyFrom.IsNativeSourceWidthOverridden;
            IsDefaultSourceWidthAbsolute = copyFrom.IsDefaultSourceWidthAbsolute;
            DefaultSourceWidth = copyFrom.DefaultSourceWidth;
            CreatedDate = copyFrom.CreatedDate;
            LastEditedByUser = copyFrom.LastEditedByUser;
            LastEditedTime = copyFrom.LastEditedTime;
            WallManagerUserID = copyFrom.WallManagerUserID;
            Notes = copyFrom.Notes;
            // A new OutputConfigUbi is built from the source's value, so the two PixelSpace
            // objects never hold the same template instance; null stays null.
            TemplateOutputConfig = copyFrom.templateOutputConfig == null ? null : new OutputConfigUbi(copyFrom.templateOutputConfig);
            TemplateHorizontalOutputCount = copyFrom.TemplateHorizontalOutputCount;
            TemplateVerticalOutputCount = copyFrom.TemplateVerticalOutputCount;
            FactoryOutputConfig = copyFrom.FactoryOutputConfig;
            UseReducedBlanking = copyFrom.UseReducedBlanking;
            // The array reference is assigned directly, so both objects share one byte array after
            // the copy.
            BackChannelMasterMac = copyFrom.BackChannelMasterMac;
        }

        /// <summary>
        /// Sealed so that subclasses change equality only through the two-argument overload; this
        /// form always compares the dynamic wall properties too.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            return Equals(obj, true);
        }

        /// <summary>
        /// The identity and background fields are always compared. The rest are compared only when
        /// compareDynamicWallProperties is true. For example, two spaces that differ only in Notes
        /// are equal with false and unequal with true. The "as" cast accepts any subclass, so the
        /// exact runtime type is not checked here.
        /// </summary>
        public virtual bool Equals(object obj, bool compareDynamicWallProperties)
        {
            PixelSpace compareObject = obj as PixelSpace;
            if (compareObject == null)
                return false;
            if (ID != compareObject.ID)
                return false;
            if (GroupID != compareObject.GroupID)
                return false;
            if (Name != compareObject.Name)
                return false;
            if (Size != compareObject.Size)
                return false;
            if (Background != compareObject.Background)
                return false;
            if (BackgroundColor != compareObject.BackgroundColor)
                return false;
            if (BackgroundStretch != compareObject.BackgroundStretch)
                return false;
            if (BackgroundHAlign != compareObject.BackgroundHAlign)
                return false;
            if (BackgroundVAlign != compareObject.BackgroundVAlign)
                return false;
            if (compareDynamicWallProperties)
            {
                if (AudioFollowSourceID != compareObject.AudioFollowSourceID)
                    return false;
                if (!ObjectComparisonHelper.AreComparibleObjectsEqual(Titling, compareObject.Titling))
                    return false;
                if (IsNativeSourceWidthOverridden != compareObject.IsNativeSourceWidthOverridden)
                    return false;
                if (IsDefaultSourceWidthAbsolute != compareObject.IsDefaultSourceWidthAbsolute)
                    return false;
                if (DefaultSourceWidth != compareObject.DefaultSourceWidth)
                    return false;
                if (Notes != compareObject.Notes)
                    return false;
                if (CreatedDate != compareObject.CreatedDate)
                    return false;
                if (LastEditedTime != compareObject.LastEditedTime)
                    return false;
                if (LastEditedByUser != compareObject.LastEditedByUser)
                    return false;
                if (WallManagerUserID != compareObject.WallManagerUserID)
                    return false;
                if (TemplateHorizontalOutputCount != compareObject.TemplateHorizontalOutputCount)
                    return false;
                if (TemplateVerticalOutputCount != compareObject.TemplateVerticalOutputCount)
                    return false;
                if (FactoryOutputConfig != compareObject.FactoryOutputConfig)
                    return false;
                if (!ObjectComparisonHelper.AreComparibleObjectsEqual(TemplateOutputConfig, compareObject.TemplateOutputConfig))
                    return false;
                if (UseReducedBlanking != compareObject.UseReducedBlanking)
                    return false;
                // The MAC bytes are compared by array reference, so separate arrays holding the
                // same bytes do not match.
                if (backChannelMasterMac != compareObject.BackChannelMasterMac)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Writes the fields in a fixed order that Deserialize must mirror exactly. GroupID, the
        /// template and factory output fields, dates, user IDs and notes are not written, and
        /// UseReducedBlanking comes after DefaultSourceWidth, not with the other template fields.
        /// </summary>
        public virtual void Serialize(byte[] buffer, ref int startIndex)
        {
            buffer.WriteInt(ref startIndex, ID);
            buffer.WriteString(ref startIndex, Name);
            // The cast truncates each dimension: a width of 1920.6 is written as 1920.
            buffer.WriteInt(ref startIndex, (int)Size.Width);
            buffer.WriteInt(ref startIndex, (int)Size.Height);
            buffer.WriteString(ref startIndex, Background);
            buffer.WriteColor(ref startIndex, BackgroundColor);
            buffer.WriteInt(ref startIndex, AudioFollowSourceID);
            // Each enum takes a single byte, so its numeric value must fit in 0 to 255 to survive
            // the round trip.
            buffer[startIndex++] = (byte)BackgroundStretch;
            buffer[startIndex++] = (byte)BackgroundHAlign;
            buffer[startIndex++] = (byte)BackgroundVAlign;
            // The titling data sits in the middle of this record, so any change to its length or
            // layout shifts every field written after it.
            titling.Serialize(buffer, ref startIndex);
            buffer[startIndex++] = IsNativeSourceWidthOverridden ? (byte)1 : (byte)0;
            buffer[startIndex++] = IsDefaultSourceWidthAbsolute ? (byte)1 : (byte)0;
            buffer.WriteFloat(ref startIndex, DefaultSourceWidth);
            buffer[startIndex++] = useReducedBlanking ? (byte)1 : (byte)0;
            buffer.WriteBytes(ref startIndex, BackChannelMasterMac);
        }

        /// <summary>
        /// Reads the fields in the same order and widths that Serialize wrote them. Properties that
        /// Serialize does not write keep whatever values this object already had.
        /// </summary>
        public virtual void Deserialize(byte[] buffer, ref int startIndex)
        {
            ID = buffer.ReadInt(ref startIndex);
            Name = buffer.ReadString(ref startIndex);
            // Object initializer assignments run in textual order, so Width is read before Height,
            // matching the order Serialize wrote them.
            Size = new Size { Width = buffer.ReadInt(ref startIndex), Height = buffer.ReadInt(ref startIndex) };
            Background = buffer.ReadString(ref startIndex);
            BackgroundColor = buffer.ReadColor(ref startIndex);
            AudioFollowSourceID = buffer.ReadInt(ref startIndex);
            BackgroundStretch = (ImageStretchMode)(buffer[startIndex++]);
            BackgroundHAlign = (HorizontalAlignment)(buffer[startIndex++]);
            BackgroundVAlign = (VerticalAlignment)(buffer[startIndex++]);
            titling.Deserialize(buffer, ref startIndex);
            // Only a byte equal to 1 gives true; any other value, not just 0, reads as false.
            IsNativeSourceWidthOverridden = (buffer[startIndex++] == 1 ? true : false);
            IsDefaultSourceWidthAbsolute = (buffer[startIndex++] == 1 ? true : false);
            DefaultSourceWidth = buffer.ReadFloat(ref startIndex);
            UseReducedBlanking = (buffer[startIndex++] == 1 ? true : false);
            BackChannelMasterMac = buffer.ReadBytes(ref startIndex);
        }
    }
}
