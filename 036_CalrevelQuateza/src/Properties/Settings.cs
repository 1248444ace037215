namespace Calrevel.Quateza.Properties
{
    /// <summary>
    /// The server's settings: read from the program's app.config
    /// (section applicationSettings/Calrevel.Quateza.Properties.Settings), else these defaults.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public ushort RedLight
        {
            get { return (ushort)this["RedLight"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public ushort GreenLight
        {
            get { return (ushort)this["GreenLight"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("255")]
        public ushort BlueLight
        {
            get { return (ushort)this["BlueLight"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool TestDVI
        {
            get { return (bool)this["TestDVI"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool TestMeeting
        {
            get { return (bool)this["TestMeeting"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool TestWireless
        {
            get { return (bool)this["TestWireless"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("5")]
        public int WAPFallBackInMinutes
        {
            get { return (int)this["WAPFallBackInMinutes"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("20")]
        public int MaxNumberOfWapClients
        {
            get { return (int)this["MaxNumberOfWapClients"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("50")]
        public int MessageQueueMaxLength
        {
            get { return (int)this["MessageQueueMaxLength"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("5")]
        public int MeetingSecondsBetweenPings
        {
            get { return (int)this["MeetingSecondsBetweenPings"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("5")]
        public int MeetingMinimumSecondsBetweenReconnects
        {
            get { return (int)this["MeetingMinimumSecondsBetweenReconnects"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("60")]
        public int MeetingMaximumSecondsToAttemptReconnects
        {
            get { return (int)this["MeetingMaximumSecondsToAttemptReconnects"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool EncryptMeetingTraffic
        {
            get { return (bool)this["EncryptMeetingTraffic"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool SaveMeetingStream
        {
            get { return (bool)this["SaveMeetingStream"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool RunDropClients
        {
            get { return (bool)this["RunDropClients"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool StartInServiceMode
        {
            get { return (bool)this["StartInServiceMode"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool UseDebugResolution
        {
            get { return (bool)this["UseDebugResolution"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool StartTouchApp
        {
            get { return (bool)this["StartTouchApp"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool StartAPI
        {
            get { return (bool)this["StartAPI"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1920")]
        public int DebugResolutionX
        {
            get { return (int)this["DebugResolutionX"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1080")]
        public int DebugResolutionY
        {
            get { return (int)this["DebugResolutionY"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1")]
        public int DebugResolutionOutputs
        {
            get { return (int)this["DebugResolutionOutputs"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1920")]
        public int MaxOutputResolutionX
        {
            get { return (int)this["MaxOutputResolutionX"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1080")]
        public int MaxOutputResolutionY
        {
            get { return (int)this["MaxOutputResolutionY"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("10")]
        public int OutputReInitTimerSeconds
        {
            get { return (int)this["OutputReInitTimerSeconds"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("8080")]
        public int DiagnosticWebServerPort
        {
            get { return (int)this["DiagnosticWebServerPort"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string StorageConnectionString
        {
            get { return (string)this["StorageConnectionString"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string StorageShareName
        {
            get { return (string)this["StorageShareName"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string VersionUri
        {
            get { return (string)this["VersionUri"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("FULL")]
        public string FanSpeed
        {
            get { return (string)this["FanSpeed"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Starting...")]
        public string OledStartMsg
        {
            get { return (string)this["OledStartMsg"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("255")]
        public byte OledContrast
        {
            get { return (byte)this["OledContrast"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Ethernet")]
        public string NicName1
        {
            get { return (string)this["NicName1"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Ethernet 2")]
        public string NicName2
        {
            get { return (string)this["NicName2"]; }
        }
    }
}
