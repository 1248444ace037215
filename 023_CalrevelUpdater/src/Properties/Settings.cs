namespace Calrevel.Updater.Properties
{
    /// <summary>
    /// The updater's own settings: read from the program's app.config
    /// (section applicationSettings/Calrevel.Updater.Properties.Settings), else these defaults.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Seconds to wait after the start checks, before the watchdog starts the server.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public int StartUpDelaySeconds
        {
            get { return (int)this["StartUpDelaySeconds"]; }
        }

        /// <summary>
        /// Whether the status window is put on top while it shows a state.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool SetStateWindowToTopmost
        {
            get { return (bool)this["SetStateWindowToTopmost"]; }
        }
    }
}
