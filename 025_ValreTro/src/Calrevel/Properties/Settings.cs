namespace Calrevel.Properties
{
    /// <summary>
    /// Where the unit keeps its data: read from the calling program's app.config
    /// (section applicationSettings/Calrevel.Properties.Settings), else this default.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("C:\\Data")]
        public string DataRoot
        {
            get { return (string)this["DataRoot"]; }
        }
    }
}
