using System;
using System.Linq;
using FENVAVEL.AddressBook;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Wifi;
using Calrevel.Sys.Information;

namespace Fix.Jalvera.Quateza.Common
{
    /// <summary>
    /// Holds one device's settings. Setting any of the network-related properties recomputes the
    /// displayed address, so DisplayNetworkAddress, DisplayNetworkAddressAsIp, ActualDisplayNetwork
    /// and DisplayWireless are derived values that a later set of those properties overwrites.
    /// </summary>
    public class NodeSettings
    {
        private bool _useDomainName;
        private bool _useDomainName2;
        private string _domainName;
        private string _domainName2;
        private string _ipv4AddressString;
        private bool _isUp;
        private string _ipv4AddressStringNetwork2;
        private bool _isUpNetwork2;
        private string _ipv4AddressStringPtp;
        private WifiType _wifi;
        private CalrevelWifiInfo _wifiInfo;
        private NetworkDisplay _displayNetwork;

        public int JPEGQuality { get; set; }

        /// <summary>
        /// Gets or sets the node settings name.
        /// Can be different than the actual computer name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the actual computers hostname.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets whether or not to use the network 1 domain name.
        /// </summary>
        /// <value>
        /// <c>true</c> if should use domain name; otherwise, <c>false</c>.
        /// </value>
        public bool UseDomainName
        {
            get => _useDomainName;

            set
            {
                _useDomainName = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the network 1 domain name.
        /// </summary>
        public string DomainName
        {
            get => _domainName;

            set
            {
                _domainName = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets whether or not to use the network 2 domain name.
        /// </summary>
        /// <value>
        /// <c>true</c> if should use domain name; otherwise, <c>false</c>.
        /// </value>
        public bool UseDomainName2
        {
            get => _useDomainName2;

            set
            {
                _useDomainName2 = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the network 2 domain name.
        /// </summary>
        public string DomainName2
        {
            get => _domainName2;

            set
            {
                _domainName2 = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        public string Location { get; set; }

        #region Network 1

        /// <summary>
        /// Gets or sets the IPv4 address string.
        /// </summary>
        public string IPv4AddressString
        {
            get => _ipv4AddressString;

            set
            {
                _ipv4AddressString = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the IPv6 address string.
        /// </summary>
        public string IPv6AddressString { get; set; }

        /// <summary>
        /// Gets or sets the subnet mask string.
        /// </summary>
        public string SubnetMaskString { get; set; }

        /// <summary>
        /// Gets or sets the default gateway string.
        /// </summary>
        public string DefaultGatewayString { get; set; }

        /// <summary>
        /// Gets or sets the DNS server string.
        /// </summary>
        public string DnsServerString { get; set; }

        /// <summary>
        /// Gets or sets the node mac.
        /// </summary>
        public byte[] NodeMac { get; set; }

        /// <summary>
        /// Gets or sets if DCHP is being used
        /// </summary>
        public bool IsDHCP { get; set; }

        /// <summary>
        /// Gets or sets if the network one interface is enabled and connected
        /// </summary>
        public bool IsUp
        {
            get => _isUp;

            set
            {
                _isUp = value;
                UpdateDisplayNetworkValues();
            }
        }

        #endregion

        #region Network 2

        /// <summary>
        /// Gets or sets the network 2 IPv4 address string.
        /// </summary>
        public string IPv4AddressStringNetwork2
        {
            get => _ipv4AddressStringNetwork2;

            set
            {
                _ipv4AddressStringNetwork2 = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the network 2 IPv6 address string.
        /// </summary>
        public string IPv6AddressStringNetwork2 { get; set; }

        /// <summary>
        /// Gets or sets the network 2 subnet mask string.
        /// </summary>
        public string SubnetMaskStringNetwork2 { get; set; }

        /// <summary>
        /// Gets or sets the network 2 default gateway string.
        /// </summary>
        public string DefaultGatewayStringNetwork2 { get; set; }

        /// <summary>
        /// Gets or sets the network 2 DNS server string.
        /// </summary>
        public string DnsServerStringNetwork2 { get; set; }

        /// <summary>
        /// Gets or sets the network 2 node mac.
        /// </summary>
        public byte[] NodeMacNetwork2 { get; set; }

        /// <summary>
        /// Gets or sets if network 2 is using DHCP or not
        /// </summary>
        public bool IsDHCPNetwork2 { get; set; }

        /// <summary>
        /// Gets or sets if ethernet nic 2 is up or not.
        /// </summary>
        public bool IsUpNetwork2
        {
            get => _isUpNetwork2;

            set
            {
                _isUpNetwork2 = value;
                UpdateDisplayNetworkValues();
            }
        }

        #endregion

        public string ApplicationVersion { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Gets or sets Ixrinix's serial number.
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Gets or sets the Point to Point Ipv4 string
        /// </summary>
        public string IPv4AddressStringPtP
        {
            get => _ipv4AddressStringPtp;

            set
            {
                _ipv4AddressStringPtp = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the wireless access SSID.
        /// </summary>
        public string WifiSSID { get; set; }

        /// <summary>
        /// Gets or sets the wireless access password.
        /// </summary>
        public string WifiPassword { get; set; }

        /// <summary>
        /// Gets or sets the wireless channel.
        /// </summary>
        public int WifiChannel { get; set; }

        /// <summary>
        /// Gets or sets the background filename for how it will display.
        /// </summary>
        public string BackgroundFileName { get; set; }

        /// <summary>
        /// Gets or sets the background color.
        /// </summary>
        public string BackgroundColor { get; set; }

        /// <summary>
        /// Gets or sets the background display type.
        /// </summary>
        public BackgroundOption BackgroundType { get; set; }

        /// <summary>
        /// Gets or sets the language of the background.
        /// </summary>
        public string BackgroundLanguage { get; set; }

        /// <summary>
        /// Gets or sets the primary display.
        /// </summary>
        public PrimaryDisplay PrimaryDisplayOutput { get; set; }

        /// <summary>
        /// Gets or sets the custom message heading.
        /// </summary>
        public string CustomMessageTitle { get; set; }

        /// <summary>
        /// Gets or sets the custom message body.
        /// </summary>
        public string CustomMessageBody { get; set; }

        /// <summary>
        /// Gets or sets the Network Usage Type.
        /// </summary>
        public int NetworkUsageType { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Preset Selection Index.
        /// </summary>
        public int MeetingPresetSelected { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Encoding Bitrate.
        /// </summary>
        public int MeetingEncodingBitRate { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Target Frame Rate.
        /// </summary>
        public int MeetingFrameRate { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Target Resolution.
        /// </summary>
        public int MeetingResolutionMaxWidth { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Target Max Transmission Unit.
        /// </summary>
        public int MeetingMTUSize { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Target Protocol.
        /// </summary>
        public string MeetingProtocol { get; set; }

        /// <summary>
        /// Gets or sets the Meeting Network Usage Priority of Service.
        /// </summary>
        public int MeetingQoS { get; set; }

        /// <summary>
        /// Gets or sets the Projector Network Usage Encoding Bitrate.
        /// </summary>
        public int ProjectorEncodingBitRate { get; set; }

        /// <summary>
        /// Gets or sets the Projector Network Usage Encoding Protocol.
        /// </summary>
        public string ProjectorProtocol { get; set; }

        /// <summary>
        /// Gets or sets the channel output resolution.
        /// </summary>
        public string OutputResolutionString { get; set; }

        /// <summary>
        /// Gets or sets number of outputs machine has.
        /// </summary>
        public int OutputCount { get; set; }

        /// <summary>
        /// Gets or sets the mac address for port 1
        /// </summary>
        public string MacAddressString1 { get; set; }

        /// <summary>
        /// Gets or sets the mac address for port 2
        /// </summary>
        public string MacAddressString2 { get; set; }

        /// <summary>
        /// Gets or sets the wifi type
        /// </summary>
        public WifiType Wifi
        {
            get => _wifi;

            set
            {
                _wifi = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets or sets the wifi information
        /// </summary>
        public CalrevelWifiInfo WifiInfo
        {
            get => _wifiInfo;

            set
            {
                // Recomputes only when the reference differs, unlike the other tracked setters,
                // which always recompute.
                if(_wifiInfo != value)
                {
                    _wifiInfo = value;
                    UpdateDisplayNetworkValues();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to enable automatic audio on when playing back a source.
        /// </summary>
        public bool AutoAudioOnEnabled { get; set; }

        /// <summary>
        /// Gets or sets the displayed network interface.
        /// </summary>
        public NetworkDisplay DisplayNetwork
        {
            get => _displayNetwork;

            set
            {
                _displayNetwork = value;
                UpdateDisplayNetworkValues();
            }
        }

        /// <summary>
        /// Gets the actual network(eth1, eth2, or wifi) being displayed on the connection strip.
        /// </summary>
        public NetworkDisplay ActualDisplayNetwork { get; set; }

        /// <summary>
        /// used for the wifi
        /// </summary>
        public bool DisplayWireless { get; set; }

        /// <summary>
        /// Gets or sets the display network address.
        /// </summary>
        public string DisplayNetworkAddress { get; set; }
        /// <summary>
        /// Gets the actual ip the network address is on.
        /// </summary>
        public string DisplayNetworkAddressAsIp { get; set; }

        /// <summary>
        /// the display wireless SSId
        /// </summary>
        public string DisplayWirelessSSID { get; set; }

        /// <summary>
        /// the display wireless password
        /// </summary>
        public string DisplayWirelessPassword { get; set; }

        public bool IsMiracastOn { get; set; }

        public int TouchMenuIconTransparency { get; set; }

        /// <summary>
        /// Gets or sets whether meeting requests should be automatically accepted.
        /// </summary>
        public bool AutoAcceptMeetingRequests { get; set; }

        /// <summary>
        /// Gets or sets whether NAT traversal configuration for meetings in or out of the network.
        /// </summary>
        public NATInfo NAT { get; set; }

        /// <summary>
        /// Gets or sets whether show network diagnostic info for source devices.
        /// </summary>
        public bool ShowSourceNetworkDiagnosticInfo { get; set; }

        /// <summary>
        /// Gets or sets the user logo name.
        /// </summary>
        public string UserLogoName { get; set; }

        /// <summary>
        /// Gets or sets the audio output device name.
        /// </summary>
        public string AudioOutputDevice { get; set; }

        /// <summary>
        /// Gets or sets the current audio output device volume.
        /// </summary>
        public int AudioOutputVolume { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="NodeSettings"/>.
        /// </summary>
        public NodeSettings()
        {
            // The property setters are used rather than the fields, so each tracked assignment
            // here recomputes the display values. The final state reflects all defaults once
            // WifiInfo is set.
            Name = string.Empty;
            HostName = Environment.MachineName;
            UseDomainName = false;
            DomainName = string.Empty;
            UseDomainName2 = false;
            DomainName2 = string.Empty;
            Location = string.Empty;
            ApplicationVersion = string.Empty;
            FirmwareVersion = null;
            BackgroundFileName = string.Empty;
            BackgroundColor = string.Empty;
            BackgroundType = BackgroundOption.Default;
            BackgroundLanguage = "en";
            IPv4AddressStringPtP = string.Empty;
            WifiPassword = string.Empty;
            WifiSSID = "IXRINIX SSID";
            NodeMac = new byte[6];
            NodeMacNetwork2 = new byte[6];
            Serial = string.Empty;
            DisplayWirelessSSID = string.Empty;
            DisplayWirelessPassword = string.Empty;
            CustomMessageTitle = string.Empty;
            CustomMessageBody = string.Empty;
            PrimaryDisplayOutput = PrimaryDisplay.A;
            JPEGQuality = 50;
            DisplayNetwork = NetworkDisplay.Wired;
            OutputResolutionString = string.Empty;

            MacAddressString1 = string.Empty;
            MacAddressString2 = string.Empty;
            Wifi = WifiType.NotSet;

            AutoAudioOnEnabled = false;

            TouchMenuIconTransparency = 100;

            WifiInfo = new CalrevelWifiInfo();
            NAT = new NATInfo();
            ShowSourceNetworkDiagnosticInfo = false;

            UserLogoName = string.Empty;

            AudioOutputDevice = string.Empty;
            AudioOutputVolume = 75;
        }

        #region Network1

        /// <summary>
        /// Reports whether network 1 differs. A null incoming address, mask or gateway means "not
        /// supplied" and is ignored, but DNS and DHCP are always compared, so a null DNS counts as
        /// a change.
        /// </summary>
        public bool HasNetwork1Changes(NodeSettings newSettings)
        {
            if (newSettings.IPv4AddressString != null && IPv4AddressString != newSettings.IPv4AddressString)
                return true;
            if (newSettings.IPv6AddressString != null && IPv6AddressString != newSettings.IPv6AddressString)
                return true;
            if (newSettings.SubnetMaskString != null && SubnetMaskString != newSettings.SubnetMaskString)
                return true;
            if(DnsServerString != newSettings.DnsServerString)
                return true;
            if (newSettings.DefaultGatewayString != null && DefaultGatewayString != newSettings.DefaultGatewayString)
                return true;
            if (IsDHCP.Equals(newSettings.IsDHCP) == false)
                return true;

            return false;
        }

        #endregion

        #region Network2

        /// <summary>
        /// Same rule as for network 1: null fields are ignored except DNS, which is always compared
        /// along with DHCP.
        /// </summary>
        public bool HasNetwork2Changes(NodeSettings newSettings)
        {
            if (newSettings.IPv4AddressStringNetwork2 != null && IPv4AddressStringNetwork2 != newSettings.IPv4AddressStringNetwork2)
                return true;
            if (newSettings.IPv6AddressStringNetwork2 != null && IPv6AddressStringNetwork2 != newSettings.IPv6AddressStringNetwork2)
                return true;
            if (newSettings.SubnetMaskStringNetwork2 != null && SubnetMaskStringNetwork2 != newSettings.SubnetMaskStringNetwork2)
                return true;
            if (DnsServerStringNetwork2 != newSettings.DnsServerStringNetwork2)
                return true;
            if (newSettings.DefaultGatewayStringNetwork2 != null && DefaultGatewayStringNetwork2 != newSettings.DefaultGatewayStringNetwork2)
                return true;
            if (IsDHCPNetwork2.Equals(newSettings.IsDHCPNetwork2) == false)
                return true;

            return false;
        }

        #endregion

        /// <summary>
        /// Returns false when the current WifiInfo is null and the new one is not, skipping the
        /// SSID, password, channel and type checks entirely.
        /// </summary>
        public bool HasWifiInfoChanged(NodeSettings newSettings)
        {
            if (WifiInfo == null && newSettings.WifiInfo != null)
                return false;
            // WifiInfo.HasChanges receives the new WifiInfo, which may be null.
            if (WifiInfo != null && WifiInfo.HasChanges(newSettings.WifiInfo))
                return true;
            if (WifiSSID != newSettings.WifiSSID)
                return true;
            if (WifiPassword != newSettings.WifiPassword)
                return true;
            if (WifiChannel != newSettings.WifiChannel)
                return true;
            if (Wifi != newSettings.Wifi)
                return true;

            return false;
        }

        // The following checks if the settings were changed.
        public bool HasConfigFileChanges(NodeSettings newSettings)
        {
            if (newSettings.Name != null && Name != newSettings.Name) return true;

            if (newSettings.Location != null && Location != newSettings.Location) return true;

            if (newSettings.BackgroundColor != null && BackgroundColor != newSettings.BackgroundColor) return true;
            if (newSettings.BackgroundFileName != null && BackgroundFileName != newSettings.BackgroundFileName) return true;
            if (BackgroundType != newSettings.BackgroundType) return true;
            if (BackgroundLanguage != newSettings.BackgroundLanguage)
                return true;

            if (newSettings.WifiSSID != null && WifiSSID != newSettings.WifiSSID)
                return true;

            if (newSettings.WifiPassword != null && WifiPassword != newSettings.WifiPassword)
                return true;

            if (newSettings.WifiChannel != WifiChannel)
                return true;

            if (newSettings.DisplayWirelessSSID != null && DisplayWirelessSSID != newSettings.DisplayWirelessSSID) return true;

            if (newSettings.CustomMessageTitle != null && CustomMessageTitle != newSettings.CustomMessageTitle) return true;
            if (newSettings.CustomMessageBody != null && CustomMessageBody != newSettings.CustomMessageBody) return true;
            if (PrimaryDisplayOutput != newSettings.PrimaryDisplayOutput) return true;
            if (DisplayNetwork != newSettings.DisplayNetwork) return true;
            // DisplayNetworkAddress is derived from the network state, so an interface going up or
            // down reads as a config change.
            if (DisplayNetworkAddress != newSettings.DisplayNetworkAddress) return true;
            if (DisplayWireless != newSettings.DisplayWireless) return true;
            if (DisplayWirelessPassword != newSettings.DisplayWirelessPassword) return true;
            if (newSettings.OutputResolutionString != null && OutputResolutionString != newSettings.OutputResolutionString) return true;
            if (OutputCount != newSettings.OutputCount) return true;
            if (Wifi != newSettings.Wifi)return true;

            if (AutoAudioOnEnabled != newSettings.AutoAudioOnEnabled) return true;
            if (TouchMenuIconTransparency != newSettings.TouchMenuIconTransparency) return true;
            if (AutoAcceptMeetingRequests != newSettings.AutoAcceptMeetingRequests) return true;
            // Throws if NAT is null on this instance.
            if (NAT.HasChanges(newSettings.NAT)) return true;
            if (ShowSourceNetworkDiagnosticInfo != newSettings.ShowSourceNetworkDiagnosticInfo) return true;
            if (HasNetworkUsageChanges(newSettings)) return true;
                                                         
            if (newSettings.UseDomainName != UseDomainName) return true;
            if (newSettings.DomainName != DomainName) return true;
            if (newSettings.UseDomainName2 != UseDomainName2) return true;
            if (newSettings.DomainName2 != DomainName2) return true;
            if (newSettings.UserLogoName != UserLogoName) return true;

            if (newSettings.AudioOutputDevice != null && AudioOutputDevice != newSettings.AudioOutputDevice) return true;
            if (AudioOutputVolume != newSettings.AudioOutputVolume) return true;

            return false; // everything matches nothing has changed
        }

        private bool HasNetworkUsageChanges(NodeSettings newSettings)
        {
            if (NetworkUsageType != newSettings.NetworkUsageType) return true;
            if (MeetingPresetSelected != newSettings.MeetingPresetSelected) return true;
            if (MeetingEncodingBitRate != newSettings.MeetingEncodingBitRate) return true;
            if (MeetingFrameRate != newSettings.MeetingFrameRate) return true;
            if (MeetingResolutionMaxWidth != newSettings.MeetingResolutionMaxWidth) return true;
            if (MeetingMTUSize != newSettings.MeetingMTUSize) return true;
            if (MeetingProtocol != newSettings.MeetingProtocol) return true;
            if (MeetingQoS != newSettings.MeetingQoS) return true;
            if (ProjectorEncodingBitRate != newSettings.ProjectorEncodingBitRate) return true;
            if (ProjectorProtocol != newSettings.ProjectorProtocol) return true;

            return false;
        }

        public override string ToString()
        {
            return this.ReportAllPropertiesSingleLine();
        }

        /// <summary>
        /// Picks which interface's address to show. It starts from the requested DisplayNetwork and
        /// falls back through the other interfaces in a fixed order per case. If nothing qualifies,
        /// the display stays empty with ActualDisplayNetwork NotSet.
        /// </summary>
        private void UpdateDisplayNetworkValues()
        {
            // The wireless adapter is read from the live system on every call, so each tracked
            // setter, and the constructor many times over, enumerates the machine's network
            // interfaces.
            var wirelessAdapter = GetConnectedNetworkAdapterInfoForWireless();
            
            // Resets to empty first so that a case with no active interface does not leave the
            // previous address showing.
            SetDisplayNetworkToNetworkNone();

            switch (DisplayNetwork)
            {
                // NotSet is handled like Wired, so a freshly built object prefers network 1.
                case NetworkDisplay.NotSet:
                case NetworkDisplay.Wired:
                case NetworkDisplay.WiredNic2:
                    // first get the one on the other side of the displayNetwork
                    bool isUp, checkOtherIsUp;
                    Action setTo, setToOther;
                    // For WiredNic2 the two wired networks swap roles. The chosen one is tried
                    // first, then the other wired one, then the access point, then the wifi
                    // client.
                    if (DisplayNetwork == NetworkDisplay.WiredNic2)
                    {
                        isUp = IsUpNetwork2;
                        checkOtherIsUp = IsUp;
                        setTo = SetDisplayNetworkToNetwork2;
                        setToOther = SetDisplayNetworkToNetwork1;
                    }
                    else
                    {
                        isUp = IsUp;
                        checkOtherIsUp = IsUpNetwork2;
                        setTo = SetDisplayNetworkToNetwork1;
                        setToOther = SetDisplayNetworkToNetwork2;
                    }

                    if (isUp)
                        setTo();
                    else if (checkOtherIsUp)
                        setToOther();
                    else if(IsWapActive(wirelessAdapter))
                        SetDisplayNetworkToWap(wirelessAdapter);
                    else if(IsWifiClientActive(wirelessAdapter))
                        SetDisplayNetworkToWifiClient(wirelessAdapter);
                    break;

                case NetworkDisplay.Wireless:
                    // When wireless is requested, the wifi client is tried first, then network 1,
                    // then the access point, and network 2 only last.
                    if(IsWifiClientActive(wirelessAdapter))
                        SetDisplayNetworkToWifiClient(wirelessAdapter);
                    else if(IsUp)
                        SetDisplayNetworkToNetwork1();
                    else if (IsWapActive(wirelessAdapter))
                        SetDisplayNetworkToWap(wirelessAdapter);
                    else if (IsUpNetwork2)
                        SetDisplayNetworkToNetwork2();
                    break;

                case NetworkDisplay.Wap:
                    // When the access point is requested, it is tried first, then the wifi client,
                    // then network 1, then network 2.
                    if (IsWapActive(wirelessAdapter))
                        SetDisplayNetworkToWap(wirelessAdapter);
                    else if (IsWifiClientActive(wirelessAdapter))
                        SetDisplayNetworkToWifiClient(wirelessAdapter);
                    else if (IsUp)
                        SetDisplayNetworkToNetwork1();
                    else if (IsUpNetwork2)
                        SetDisplayNetworkToNetwork2();
                    break;
            }

            // DisplayWireless is true when a wireless interface is shown. It is also true when a
            // wired (or unset) display is requested and a wireless SSID is set to show. With
            // DisplayNetwork Wireless or Wap and nothing wireless actually up, it is false.
            DisplayWireless = ActualDisplayNetwork == NetworkDisplay.Wireless || ActualDisplayNetwork == NetworkDisplay.Wap || 
                              (!string.IsNullOrEmpty(DisplayWirelessSSID) &&
                               (DisplayNetwork == NetworkDisplay.Wired || DisplayNetwork == NetworkDisplay.WiredNic2 || DisplayNetwork == NetworkDisplay.NotSet));
        }

        /// <summary>
        /// The access point and the wifi client are told apart only by whether the adapter
        /// description contains "virtual", ignoring case. The two checks are exact opposites, so
        /// for a given adapter that is up, exactly one of them is true.
        /// </summary>
        private bool IsWapActive(NetworkAdapterInfo wirelessAdapter)
        {
            return wirelessAdapter != null &&
                   wirelessAdapter.IsUp &&
                   wirelessAdapter.Description.ToLower().Contains("virtual");
        }

        private bool IsWifiClientActive(NetworkAdapterInfo wirelessAdapter)
        {
            return wirelessAdapter != null &&
                   wirelessAdapter.IsUp &&
                   wirelessAdapter.Description.ToLower().Contains("virtual") == false;
        }

        private void SetDisplayNetworkToWap(NetworkAdapterInfo wirelessAdapter)
        {
            // LocalAddress must be non-null here, because ToString is called on it. Both display
            // fields get the same IP, since no domain name applies to wireless.
            DisplayNetworkAddress = wirelessAdapter.LocalAddress.ToString();
            DisplayNetworkAddressAsIp = DisplayNetworkAddress;
            ActualDisplayNetwork = NetworkDisplay.Wap;
        }

        private void SetDisplayNetworkToWifiClient(NetworkAdapterInfo wirelessAdapter)
        {
            DisplayNetworkAddress = wirelessAdapter.LocalAddress.ToString();
            DisplayNetworkAddressAsIp = DisplayNetworkAddress;
            ActualDisplayNetwork = NetworkDisplay.Wireless;
        }

        private void SetDisplayNetworkToNetwork1()
        {
            // The shown address may be the domain name, while DisplayNetworkAddressAsIp always
            // stays the raw IPv4 string. With UseDomainName true and DomainName empty, the shown
            // address is empty.
            DisplayNetworkAddress = UseDomainName ? DomainName : IPv4AddressString;
            DisplayNetworkAddressAsIp = IPv4AddressString;
            ActualDisplayNetwork = NetworkDisplay.Wired;
        }

        private void SetDisplayNetworkToNetwork2()
        {
            DisplayNetworkAddress = UseDomainName2 ? DomainName2 : IPv4AddressStringNetwork2;
            DisplayNetworkAddressAsIp = IPv4AddressStringNetwork2;
            ActualDisplayNetwork = NetworkDisplay.WiredNic2;
        }

        private void SetDisplayNetworkToNetworkNone()
        {
            DisplayNetworkAddress = string.Empty;
            DisplayNetworkAddressAsIp = DisplayNetworkAddress;
            ActualDisplayNetwork = NetworkDisplay.NotSet;
        }

        /// <summary>
        /// Returns the first 802.11 interface that has an IPv4 unicast address, is operationally
        /// Up, and whose description lacks "wi-fi direct". Returns null if there is none.
        /// </summary>
        public static NetworkAdapterInfo GetConnectedNetworkAdapterInfoForWireless()
        {
            NetworkAdapterInfo nia = null;

            var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (var nic in nics)
            {
                // Wireless80211 is actually 802.11 only so if we had a AC card, this would have to be updated to say Ieee80211. Visit here to see what it has in later versions.
                // https://msdn.microsoft.com/en-us/library/system.net.networkinformation.networkinterfacetype(v=vs.110).aspx
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                {
                    var theIpProps = nic.GetIPProperties();
                    if (theIpProps != null)
                    {
                        // Only an IPv4 address is taken, so an adapter with only IPv6 is skipped.
                        var ipUCast = theIpProps.UnicastAddresses.FirstOrDefault(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        if (ipUCast != null) // have an ip4
                        {
                            var gate = theIpProps.GatewayAddresses.FirstOrDefault();
                            var dnsServers = theIpProps.DnsAddresses.FirstOrDefault();
                            var ipv4Props = theIpProps.GetIPv4Properties();

                            // Ipv6 addresses have the scope_id appended to the address. Which is an internal identifier used by the system (i.e. in our case the windows OS)
                            // and must be stripped off so we can actually use the IP address in static IP settings. Otherwise it gets used internally and then returns the correct address in the log... confusing, Yeah I know!
                            // https://msdn.microsoft.com/en-us/library/system.net.internal.sockaddr_in6.scope_id
                            // https://en.wikipedia.org/wiki/IPv6#Scope_identifier
                            // https://tools.ietf.org/html/rfc6874#section-6
                            var ipaddress = ipUCast.Address;
                            // This branch cannot run, because the address was filtered to IPv4
                            // above.
                            if (ipUCast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                var index = ipaddress.ToString().IndexOf('%');
                                if (index > -1)
                                {
                                    ipaddress = System.Net.IPAddress.Parse(ipaddress.ToString().Substring(0, index));
                                }
                            }

                            // Adapters that are down are skipped, so IsUp on the result is always
                            // true. That makes the IsUp checks in IsWapActive and
                            // IsWifiClientActive redundant for non-null results.
                            if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && nic.Description.ToLower().Contains("wi-fi direct") == false)
                            {
                                nia = new NetworkAdapterInfo
                                {
                                    InterfaceName = nic.Name,
                                    Description = nic.Description,
                                    LocalAddress = ipaddress,
                                    LocalMacAddress = nic.GetPhysicalAddress().GetAddressBytes(),
                                    DefaultGateway = gate == null ? null : gate.Address,
                                    Subnet = ipUCast == null ? null : ipUCast.IPv4Mask,
                                    IsDHCP = ipv4Props == null ? false : ipv4Props.IsDhcpEnabled,
                                    PrimaryDNS = dnsServers == null ? null : dnsServers.MapToIPv4(),
                                    ID = nic.Id,
                                    IsUp = nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                                    IsWireless = nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                                };
                                // Stops at the first match, so with several wireless adapters the
                                // enumeration order decides which one is returned.
                                break;
                            }
                        }
                    }
                }
            }
            return nia;
        }
    }
}
