/*
 * Holds one output's video timing, sync and picture-adjustment settings as a data contract, and
 * each property setter calls OnPropertyChanged only when the stored value actually changes.
 * CopyFrom moves every property from another instance through those setters, and both the copy
 * constructor and Clone are built on it. Equals compares the settings but leaves out ID and
 * IsFrameLockEnabled, so two configs with different IDs can still be equal. Static helpers convert
 * VerticalRefreshRate values to and from display strings and pick a rate from a measured vertical
 * frequency.
 */
namespace Calrevel.Common
{
  using System;
  using System.Drawing;
  using System.Runtime.Serialization;

  /// <summary>
  /// Graphics config - must be serializable
  /// </summary>
  [DataContract]
  public class CoreOutputConfigBase : PropertyChangedBase, ICloneable
  {
    #region Public Properties

    /// <summary>
    ///   Gets or sets id
    /// </summary>
    [DataMember]
    public int ID
    {
      // The getter returns the backing field directly; an instance built with a constructor
      // reports -1 until an ID is assigned.
      get { return this.id; } 
      
      set
      {
        // Every setter here follows this guard. Assigning the current value again does nothing, so
        // OnPropertyChanged is called only for real changes, and CopyFrom raises nothing for
        // properties that already match.
        if (this.id != value)
        {
          this.id = value;
          this.OnPropertyChanged("ID");
        }
      }
    }

    /// <summary>
    ///   Gets or sets name
    /// </summary>
    [DataMember]
    public string Name
    {
      get
      {
        return this.name;
      }

      set
      {
        // String inequality here is ordinal, so a change of case alone counts as a change and
        // raises a notification.
        if (this.name != value)
        {
          this.name = value;
          this.OnPropertyChanged("Name");
        }
      }
    }

    /// <summary>
    ///   Gets or sets isFactory
    /// </summary>
    [DataMember]
    public bool IsFactory
    {
      get
      {
        return this.isFactory;
      }

      set
      {
        if (this.isFactory != value)
        {
          this.isFactory = value;
          this.OnPropertyChanged("IsFactory");
        }
      }
    }

    /// <summary>
    ///   Gets or sets colorspace
    /// </summary>
    [DataMember]
    public ColorSpace Colorspace
    {
      get
      {
        return this.colorspace;
      }

      set
      {
        if (this.colorspace != value)
        {
          this.colorspace = value;
          this.OnPropertyChanged("Colorspace");
        }
      }
    }

    /// <summary>
    ///   Gets or sets refreshRate
    /// </summary>
    [DataMember]
    public VerticalRefreshRate RefreshRate
    {
      get
      {
        return this.refreshRate;
      }

      set
      {
        if (this.refreshRate != value)
        {
          this.refreshRate = value;
          this.OnPropertyChanged("RefreshRate");
        }
      }
    }

    /// <summary>
    ///   Gets or sets vTotal
    /// </summary>
    [DataMember]
    public int VTotal
    {
      get
      {
        return this.vTotal;
      }

      set
      {
        if (this.vTotal != value)
        {
          this.vTotal = value;
          this.OnPropertyChanged("VTotal");
        }
      }
    }

    /// <summary>
    ///   Gets or sets vActive
    /// </summary>
    [DataMember]
    public int VActive
    {
      get
      {
        return this.vActive;
      }

      set
      {
        if (this.vActive != value)
        {
          this.vActive = value;
          this.OnPropertyChanged("VActive");
        }
      }
    }

    /// <summary>
    ///   Gets or sets hTotal
    /// </summary>
    [DataMember]
    public int HTotal
    {
      get
      {
        return this.hTotal;
      }

      set
      {
        if (this.hTotal != value)
        {
          this.hTotal = value;
          this.OnPropertyChanged("HTotal");
        }
      }
    }

    /// <summary>
    ///   Gets or sets hActive
    /// </summary>
    [DataMember]
    public int HActive
    {
      get
      {
        return this.hActive;
      }

      set
      {
        if (this.hActive != value)
        {
          this.hActive = value;
          this.OnPropertyChanged("HActive");
        }
      }
    }

    /// <summary>
    ///   Gets or sets vFrontPorch
    /// </summary>
    [DataMember]
    public float VFrontPorch
    {
      get
      {
        return this.vFrontPorch;
      }

      set
      {
        // For the float and double properties, NaN never equals anything. Assigning NaN therefore
        // passes this guard every time and calls OnPropertyChanged even when the field already
        // holds NaN.
        if (this.vFrontPorch != value)
        {
          this.vFrontPorch = value;
          this.OnPropertyChanged("VFrontPorch");
        }
      }
    }

    /// <summary>
    ///   Gets or sets vSyncWidth
    /// </summary>
    [DataMember]
    public float VSyncWidth
    {
      get
      {
        return this.vSyncWidth;
      }

      set
      {
        if (this.vSyncWidth != value)
        {
          this.vSyncWidth = value;
          this.OnPropertyChanged("VSyncWidth");
        }
      }
    }

    /// <summary>
    ///   Gets or sets hFrontPorch
    /// </summary>
    [DataMember]
    public int HFrontPorch
    {
      get
      {
        return this.hFrontPorch;
      }

      set
      {
        if (this.hFrontPorch != value)
        {
          this.hFrontPorch = value;
          this.OnPropertyChanged("HFrontPorch");
        }
      }
    }

    /// <summary>
    ///   Gets or sets hSyncWidth
    /// </summary>
    [DataMember]
    public int HSyncWidth
    {
      get
      {
        return this.hSyncWidth;
      }

      set
      {
        if (this.hSyncWidth != value)
        {
          this.hSyncWidth = value;
          this.OnPropertyChanged("HSyncWidth");
        }
      }
    }

    /// <summary>
    ///   Gets or sets syncType
    /// </summary>
    [DataMember]
    public OutputSyncType SyncType
    {
      get
      {
        return this.syncType;
      }

      set
      {
        if (this.syncType != value)
        {
          this.syncType = value;
          this.OnPropertyChanged("SyncType");
        }
      }
    }

    /// <summary>
    ///   Gets or sets clip
    /// </summary>
    [DataMember]
    public Rectangle Clip
    {
      get
      {
        return this.clip;
      }

      set
      {
        // Rectangle compares by location and size, so assigning an equal rectangle built
        // separately raises nothing.
        if (this.clip != value)
        {
          this.clip = value;
          this.OnPropertyChanged("Clip");
        }
      }
    }

    [DataMember]
    public bool IsInterlaced
    {
      get
      {
        return this.isInterlaced;
      }

      set
      {
        if (this.isInterlaced != value)
        {
          this.isInterlaced = value;
          this.OnPropertyChanged("IsInterlaced");
        }
      }
    }

    [DataMember]
    public OutputSerrations Serrations
    {
      get
      {
        return this.serrations;
      }

      set
      {
        if (this.serrations != value)
        {
          this.serrations = value;
          this.OnPropertyChanged("Serrations");
        }
      }
    }

    [DataMember]
    public OutputEq Eq
    {
      get
      {
        return this.eq;
      }

      set
      {
        if (this.eq != value)
        {
          this.eq = value;
          this.OnPropertyChanged("Eq");
        }
      }
    }

    [DataMember]
    public float PostEqPulses
    {
      get
      {
        return this.postEqPulses;
      }

      set
      {
        if (this.postEqPulses != value)
        {
          this.postEqPulses = value;
          this.OnPropertyChanged("PostEqPulses");
        }
      }
    }

    [DataMember]
    public float PreEqPulses
    {
      get
      {
        return this.preEqPulses;
      }

      set
      {
        if (this.preEqPulses != value)
        {
          this.preEqPulses = value;
          this.OnPropertyChanged("PreEqPulses");
        }
      }
    }

    [DataMember]
    public int PostSerrationEnd
    {
      get
      {
        return this.postSerrationEnd;
      }

      set
      {
        if (this.postSerrationEnd != value)
        {
          this.postSerrationEnd = value;
          this.OnPropertyChanged("PostSerrationEnd");
        }
      }
    }

    [DataMember]
    public bool UseAlternateOutputSyncronization
    {
      get
      {
        return this.useAlternateOutputSyncronization;
      }

      set
      {
        if (this.useAlternateOutputSyncronization != value)
        {
          this.useAlternateOutputSyncronization = value;
          this.OnPropertyChanged("UseAlternateOutputSyncronization");
        }
      }
    }

    /// <summary>
    /// Unlike its neighbours, this property has no DataMember attribute, so it is not written when
    /// the config is serialized. A deserialized instance holds false here because
    /// DataContractSerializer does not run constructors or field initializers.
    /// </summary>
    public bool IsFrameLockEnabled
    {
      get
      {
        return this.isFrameLockEnabled;
      }

      set
      {
        if (this.isFrameLockEnabled != value)
        {
          this.isFrameLockEnabled = value;
          this.OnPropertyChanged("IsFrameLockEnabled");
        }
      }
    }

    

    [DataMember]
    public double Brightness
    {
      get
      {
        return this.brightness;
      }

      set
      {
        if (this.brightness != value)
        {
          this.brightness = value;
          this.OnPropertyChanged("Brightness");
        }
      }
    }

    [DataMember]
    public double Contrast
    {
      get
      {
        return this.contrast;
      }

      set
      {
        if (this.contrast != value)
        {
          this.contrast = value;
          this.OnPropertyChanged("Contrast");
        }
      }
    }

    [DataMember]
    public double Hue
    {
      get
      {
        return this.hue;
      }

      set
      {
        if (this.hue != value)
        {
          this.hue = value;
          this.OnPropertyChanged("Hue");
        }
      }
    }

    [DataMember]
    public double Saturation
    {
      get
      {
        return this.saturation;
      }

      set
      {
        if (this.saturation != value)
        {
          this.saturation = value;
          this.OnPropertyChanged("Saturation");
        }
      }
    }

    [DataMember]
    public double Gamma
    {
      get
      {
        return this.gamma;
      }

      set
      {
        if (this.gamma != value)
        {
          this.gamma = value;
          this.OnPropertyChanged("Gamma");
        }
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Copy from
    /// </summary>
    /// <param name="src">Source output</param>
    public virtual void CopyFrom(CoreOutputConfigBase src)
    {
      // A null source leaves this instance unchanged instead of throwing.
      if (src == null)
      {
        return;
      }

      // ID is copied as well, so the target takes on the source's identity. Each assignment goes
      // through its setter and notifies only where the value differs.
      this.ID = src.ID;
      this.Name = src.Name;
      this.IsFactory = src.IsFactory;
      this.Colorspace = src.Colorspace;
      this.RefreshRate = src.RefreshRate;
      this.VTotal = src.VTotal;
      this.VActive = src.VActive;
      this.HTotal = src.HTotal;
      this.HActive = src.HActive;
      this.VFrontPorch = src.VFrontPorch;
      this.VSyncWidth = src.VSyncWidth;
      this.HFrontPorch = src.HFrontPorch;
      this.HSyncWidth = src.HSyncWidth;
      this.SyncType = src.SyncType;
      this.Clip = src.Clip;
      this.IsInterlaced = src.IsInterlaced;
      this.Serrations = src.Serrations;
      this.Eq = src.Eq;
      this.PostEqPulses = src.PostEqPulses;
      this.PreEqPulses = src.PreEqPulses;
      this.PostSerrationEnd = src.PostSerrationEnd;
      this.UseAlternateOutputSyncronization = src.UseAlternateOutputSyncronization;
      this.Brightness = src.Brightness;
      this.Contrast = src.Contrast;
      this.Hue = src.Hue;
      this.Saturation = src.Saturation;
      this.Gamma = src.Gamma;
      // IsFrameLockEnabled is copied even though Equals does not compare it, so copies keep it
      // while equality ignores it.
      this.IsFrameLockEnabled = src.IsFrameLockEnabled;
    }

    /// <summary>
    /// Determine if an object equals
    /// </summary>
    /// <param name="obj">Object to check</param>
    /// <returns>True if it equals, false if it does not</returns>
    public override bool Equals(object obj)
    {
      // Any derived type passes the is check, so a subclass instance can equal a plain
      // CoreOutputConfigBase when the shared fields match.
      if (obj == null || !(obj is CoreOutputConfigBase))
      {
        return false;
      }

      CoreOutputConfigBase o = obj as CoreOutputConfigBase;

      
      // ID and IsFrameLockEnabled are not compared. The float and double fields use !=, so a
      // config holding NaN in any of them is not equal even to itself; for example, a Gamma of NaN
      // makes x.Equals(x) return false.
      if (this.Name != o.Name ||
        this.IsFactory != o.IsFactory ||
        this.Colorspace != o.Colorspace ||
        this.RefreshRate != o.RefreshRate ||
        this.VTotal != o.VTotal ||
        this.VActive != o.VActive ||
        this.HTotal != o.HTotal ||
        this.HActive != o.HActive ||
        this.VFrontPorch != o.VFrontPorch ||
        this.VSyncWidth != o.VSyncWidth ||
        this.HFrontPorch != o.HFrontPorch ||
        this.HSyncWidth != o.HSyncWidth ||
        this.SyncType != o.SyncType ||
        this.Clip != o.Clip ||
        this.IsInterlaced != o.IsInterlaced ||
        this.Serrations != o.Serrations ||
        this.Eq != o.Eq ||
        this.PostEqPulses != o.PostEqPulses ||
        this.PostSerrationEnd != o.PostSerrationEnd ||
        this.PreEqPulses != o.PreEqPulses ||
        this.Brightness != o.Brightness ||
        this.Contrast != o.Contrast ||
        this.Hue != o.Hue ||
        this.Saturation != o.Saturation ||
        this.Gamma != o.Gamma ||
        this.UseAlternateOutputSyncronization != o.UseAlternateOutputSyncronization)
      {
        return false;
      }

      return true;
    }

    public void ClearClip()
    {
      // Rectangle.Empty is also the field's initial value, so the setter notifies only if a clip
      // had been set.
      this.Clip = Rectangle.Empty;
    }

    public override string ToString()
    {
      // A null Name yields an empty string, so callers that display the config never receive null.
      if (this.Name == null)
      {
        return string.Empty;
      }

      return this.Name;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    static public string RefreshRateFriendlyName(VerticalRefreshRate rate)
    {
      // Strips the FR_ prefix and turns the remaining underscores into dots: FR_59_94 becomes
      // 59.94 and FR_60 becomes 60.
      return rate.ToString().Replace("FR_", "").Replace("_", ".");
    }

    static public VerticalRefreshRate RefreshRateFromFriendlyName(string name)
    {
      // Reverses RefreshRateFriendlyName: 59.94 becomes FR_59_94 and 60 becomes FR_60 before
      // parsing. A null name throws at the first Replace.
      string internalRate = name;
      internalRate = internalRate.Replace(".", "_");
      internalRate = internalRate.Insert(0, "FR_");
      // Parsing ignores case. A string that names no member, such as 61, makes Enum.Parse throw
      // ArgumentException.
      return (VerticalRefreshRate)Enum.Parse(typeof(VerticalRefreshRate), internalRate, true);
    }

    #endregion

    public virtual object Clone()
    {
      // Always constructs a CoreOutputConfigBase. Called on a derived instance, this yields a
      // base-type copy holding only the fields declared here, unless the derived class overrides
      // Clone.
      CoreOutputConfigBase o = new CoreOutputConfigBase();
      o.CopyFrom(this);

      o.ID = this.ID;
      return o;
    }
    #region Public Constructors

    /// <summary>
    /// Basic constructor
    /// </summary>
    public CoreOutputConfigBase()
    {
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="copyFrom">Source output</param>
    public CoreOutputConfigBase(CoreOutputConfigBase copyFrom)
    {
      // A null argument leaves the field initializer defaults in place, since CopyFrom returns
      // early.
      this.CopyFrom(copyFrom);
    }

    #endregion

    /// <summary>
    /// The initializers below set the defaults for instances built with a constructor.
    /// DataContractSerializer skips them, so members missing from serialized data come back as
    /// zero, false or null instead.
    /// </summary>
    private int id = -1;

    private string name = string.Empty;

    private bool isFactory;

    private ColorSpace colorspace;

    /// <summary>
    /// New configs start at FR_59_94, which RefreshRateFriendlyName shows as 59.94.
    /// </summary>
    private VerticalRefreshRate refreshRate = VerticalRefreshRate.FR_59_94;

    private int vTotal;

    private int vActive;

    private int hTotal;

    private int hActive;

    private float vFrontPorch;

    private float vSyncWidth;

    private int hFrontPorch;

    private int hSyncWidth;

    /// <summary>
    /// A new instance starts with negHV as its sync type.
    /// </summary>
    private OutputSyncType syncType = OutputSyncType.negHV;

    private Rectangle clip = Rectangle.Empty;

    private bool isInterlaced;

    private OutputSerrations serrations;

    private OutputEq eq;

    private float postEqPulses;

    private float preEqPulses;

    private int postSerrationEnd;



    private bool useAlternateOutputSyncronization;

    private bool isFrameLockEnabled;

    /// <summary>
    /// Brightness, contrast, saturation and gamma start at 1.0, while hue starts at 0.
    /// </summary>
    private double brightness = 1.0;

    private double contrast = 1.0;

    private double hue;

    private double saturation = 1.0;

    private double gamma = 1.0;

    /// <summary>
    /// Maps a measured vertical frequency to the nearest listed rate by checking upper bounds in
    /// rising order, so the order of the checks matters. For example, 23.976 gives FR_23_98, 59.94
    /// gives FR_59_94, 60.0 gives FR_60, and 29.97 falls in the 29 to 48 band and gives FR_30.
    /// Values below 24, including zero and negatives, give FR_23_98. NaN fails every comparison, so
    /// it falls through to FR_120, as does anything of 120 or more.
    /// </summary>
    public static VerticalRefreshRate CalculateRate(float vFreq)
    {
      if (vFreq < 24)
      {
        return VerticalRefreshRate.FR_23_98;
      }

      if (vFreq < 25)
      {
        return VerticalRefreshRate.FR_24;
      }

      if (vFreq < 29)
      {
        return VerticalRefreshRate.FR_25;
      }

      // Everything from 29 up to but not including 48 maps to FR_30, so there is no separate band
      // between 30 and 48.
      if (vFreq < 48)
      {
        return VerticalRefreshRate.FR_30;
      }

      if (vFreq < 49)
      {
        return VerticalRefreshRate.FR_48;
      }

      if (vFreq < 59)
      {
        return VerticalRefreshRate.FR_50;
      }

      // Values from 59 to just under 60, such as 59.5, land on FR_59_94, while exactly 60 falls
      // through to the next check.
      if (vFreq < 60)
      {
        return VerticalRefreshRate.FR_59_94;
      }

      if (vFreq < 96)
      {
        return VerticalRefreshRate.FR_60;
      }

      if (vFreq < 100)
      {
        return VerticalRefreshRate.FR_96;
      }

      // Values from 100 to just under 119, such as 110, give FR_100, and 119.88 reaches the next
      // check and gives FR_119.
      if (vFreq < 119)
      {
        return VerticalRefreshRate.FR_100;
      }

      if (vFreq < 120)
      {
        return VerticalRefreshRate.FR_119;
      }

      return VerticalRefreshRate.FR_120;
    }
  }
}
