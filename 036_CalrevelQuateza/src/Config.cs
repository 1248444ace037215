using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Wifi;
using Fix.RemoteSite;
using Calrevel.Quateza.Inputs.Video;
using Calrevel.Quateza.Outputs;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The node's stored configuration (IxrinixConfig.xml). It holds the values NodeSettings and
    /// SecuritySettings carry, some under other names: WAPSSID/WAPPassword/WAPChannel are
    /// NodeSettings.WifiSSID/WifiPassword/WifiChannel, NodeName/NodeLocation are Name/Location,
    /// PrimaryDisplayOuput is PrimaryDisplayOutput and MeetingPassword is SecurePassword.
    /// Passwords are stored encrypted. Public read/write properties only, so XmlSerializer can
    /// save and load it.
    /// </summary>
    public class Config
    {
        public Config()
        {
            NodeName = string.Empty;
            NodeLocation = string.Empty;
            SerialNumber = string.Empty;

            AdminPassword = string.Empty;
            PersistentPassword = string.Empty;
            MeetingPassword = string.Empty;
            InactivityMinutes = 30;
            SessionEndTime = DateTime.MinValue;

            DisplayNetwork = NetworkDisplay.Wired;
            DisplayWirelessSSID = string.Empty;
            DisplayWirelessPassword = string.Empty;
            WAPSSID = "IXRINIX SSID";
            WAPPassword = string.Empty;
            WAPChannel = 6;
            Wifi = WifiType.Off;
            WifiInfo = new CalrevelWifiInfo();
            NAT = new NATInfo();

            CustomMessageTitle = string.Empty;
            CustomMessageBody = string.Empty;
            PrimaryDisplayOuput = PrimaryDisplay.A;
            JPEGQuality = 50;
            DomainName = string.Empty;
            DomainName2 = string.Empty;

            MeetingEncodingBitRate = 3072;
            MeetingFrameRate = 30;
            MeetingResolutionMaxWidth = 1920;
            MeetingMTUSize = 1400;
            MeetingPresetSelected = NetworkUsage.Adaptive;
            MeetingProtocol = Protocol.UDP;
            NetworkUsageType = NetworkUsage.Adaptive;

            OutputResolutionString = string.Empty;
            OutputCount = 1;
            ProjectorEncodingBitRate = 2048;
            ProjectorProtocol = Protocol.UDP;

            BackgroundFileName = string.Empty;
            BackgroundColor = string.Empty;
            BackgroundType = BackgroundOption.Default;
            BackgroundLanguage = "en";

            TouchMenuIconTransparency = 100;
            UserLogoName = string.Empty;
            AudioOutputDevice = AudioOutputDeviceType.LineOut;
            AudioOutputVolume = 75;
            RemoteSites = new List<RemoteSite>();
            MonitorArrangementMode = MonitorArrangementOptions.AscendingAddress;
            CheckForInitialSoftwareUpdate = true;
        }

        #region Node

        public string NodeName { get; set; }
        public string NodeLocation { get; set; }
        public string SerialNumber { get; set; }

        #endregion

        #region Security

        public string AdminPassword { get; set; }
        public string PersistentPassword { get; set; }
        public string MeetingPassword { get; set; }
        public bool IsRestartOverrideEnabled { get; set; }
        public bool IsInactiveOverrideEnabled { get; set; }
        public int InactivityMinutes { get; set; }
        public bool IsForeverSecure { get; set; }
        public DateTime SessionEndTime { get; set; }
        public bool StartNewSecureSessionOnIdle { get; set; }

        #endregion

        #region Network

        public NetworkDisplay DisplayNetwork { get; set; }
        public string DisplayWirelessSSID { get; set; }
        public string DisplayWirelessPassword { get; set; }
        public string WAPSSID { get; set; }
        public string WAPPassword { get; set; }
        public int WAPChannel { get; set; }
        public WifiType Wifi { get; set; }
        public CalrevelWifiInfo WifiInfo { get; set; }
        public NATInfo NAT { get; set; }
        public bool UseDomainName { get; set; }
        public string DomainName { get; set; }
        public bool UseDomainName2 { get; set; }
        public string DomainName2 { get; set; }

        #endregion

        #region Meeting

        public int MeetingEncodingBitRate { get; set; }
        public int MeetingFrameRate { get; set; }
        public int MeetingResolutionMaxWidth { get; set; }
        public int MeetingMTUSize { get; set; }
        public int MeetingQoS { get; set; }
        public NetworkUsage MeetingPresetSelected { get; set; }
        public Protocol MeetingProtocol { get; set; }
        public NetworkUsage NetworkUsageType { get; set; }
        public bool AutoAcceptMeetingRequests { get; set; }
        public List<RemoteSite> RemoteSites { get; set; }

        #endregion

        #region Display

        public string CustomMessageTitle { get; set; }
        public string CustomMessageBody { get; set; }
        public PrimaryDisplay PrimaryDisplayOuput { get; set; }
        public int JPEGQuality { get; set; }
        public string OutputResolutionString { get; set; }
        public int OutputCount { get; set; }
        public MonitorArrangementOptions MonitorArrangementMode { get; set; }
        public int ProjectorEncodingBitRate { get; set; }
        public Protocol ProjectorProtocol { get; set; }
        public string BackgroundFileName { get; set; }
        public string BackgroundColor { get; set; }
        public BackgroundOption BackgroundType { get; set; }
        public string BackgroundLanguage { get; set; }
        public int TouchMenuIconTransparency { get; set; }
        public bool ShowSourceNetworkDiagnosticInfo { get; set; }
        public string UserLogoName { get; set; }

        #endregion

        #region Audio

        public bool AutoAudioOnEnabled { get; set; }
        public AudioOutputDeviceType AudioOutputDevice { get; set; }
        public int AudioOutputVolume { get; set; }

        #endregion

        /// <summary>
        /// The activation flag: true until a released build has started once.
        /// </summary>
        public bool CheckForInitialSoftwareUpdate { get; set; }

        /// <summary>
        /// Deep copy: the Wi-Fi, NAT and remote site objects are copied too, so edits to the copy
        /// never reach this config.
        /// </summary>
        public Config Copy()
        {
            var copy = (Config)MemberwiseClone();
            copy.WifiInfo = WifiInfo == null ? null : WifiInfo.Copy();
            copy.NAT = NAT == null ? null : NAT.Copy();
            copy.RemoteSites = RemoteSites == null ? null : RemoteSites.Select(r => new RemoteSite(r)).ToList();
            return copy;
        }

        public override string ToString()
        {
            return this.ReportAllPropertiesSingleLine();
        }
    }
}
