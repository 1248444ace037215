namespace Calrevel.Messaging.Properties
{
    /// <summary>
    /// Where the message broker is: read from the calling program's app.config
    /// (section applicationSettings/Calrevel.Messaging.Properties.Settings), else these defaults.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("localhost")]
        public string MessageHost
        {
            get { return (string)this["MessageHost"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("5672")]
        public int MessagePort
        {
            get { return (int)this["MessagePort"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("5671")]
        public int MessagePortSecure
        {
            get { return (int)this["MessagePortSecure"]; }
        }
    }
}
