using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Wifi;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// The unit as a Wi-Fi client (station) on the IWlanInterface's adapter: lists the visible networks,
    /// connects to one through a WLAN profile, and reports the connection status and the signal strength
    /// from the adapter's notifications. When a wanted connection is not up for WAPFallBackInMinutes,
    /// WapFallBack tells the owner to fall back to the access point.
    /// </summary>
    public class CalrevelWifi
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Wifi.CalrevelWifi");

        private const string ProfileNamespace = "http://www.microsoft.com/networking/WLAN/profile/v1";

        // WLAN_REASON_CODE values (wlanapi.h) that name why a connection failed.
        private const uint WLAN_REASON_CODE_NOT_VISIBLE = 0x00028002;
        private const uint WLAN_REASON_CODE_NETWORK_NOT_AVAILABLE = 0x0002800B;
        private const uint WLAN_REASON_CODE_KEY_MISMATCH = 0x0002800D;
        private const uint WLAN_REASON_CODE_MSMSEC_PSK_MISMATCH_SUSPECTED = 0x00048014;

        private readonly string _configFile;
        private readonly int _wapFallBackInMinutes;
        private readonly IWlanInterface _wlanInterface;
        private readonly Timer _wapFallBackTimer;
        private readonly object _sync = new object();
        private CalrevelWifiStatus _status = CalrevelWifiStatus.Unknown;
        private bool _isConnectionWanted;
        private bool _isWapFallBackArmed;

        /// <summary>
        /// The connection status changed.
        /// </summary>
        public event Action<CalrevelWifiStatus> StatusChanged;

        /// <summary>
        /// The adapter reported a new signal quality.
        /// </summary>
        public event Action<CalrevelWifiSignalStrength> SignalStrengthChanged;

        /// <summary>
        /// A connection was asked for but has not been up for WAPFallBackInMinutes.
        /// </summary>
        public event EventHandler WapFallBack;

        /// <param name="configFile">Where the WLAN profile of the last network connected to is kept.</param>
        /// <param name="wapFallBackInMinutes">How long a wanted connection may be down before WapFallBack (0: never).</param>
        /// <param name="wlanInterface">The adapter.</param>
        public CalrevelWifi(string configFile, int wapFallBackInMinutes, IWlanInterface wlanInterface)
        {
            _configFile = configFile;
            _wapFallBackInMinutes = wapFallBackInMinutes;
            _wlanInterface = wlanInterface;
            _wapFallBackTimer = new Timer(OnWapFallBackTimer, null, Timeout.Infinite, Timeout.Infinite);
            _wlanInterface.WlanNotificationReceived += OnWlanNotification;
        }

        /// <summary>
        /// The connection status as the adapter last reported it.
        /// </summary>
        public CalrevelWifiStatus Status
        {
            get { return _status; }
        }

        /// <summary>
        /// The networks the adapter sees, one per SSID (the strongest), strongest first; hidden networks are
        /// left out. Empty when there is no adapter.
        /// </summary>
        public List<CalrevelWifiInfo> GetWirelessNetworks()
        {
            var networks = new List<CalrevelWifiInfo>();
            if (!HasInterface())
            {
                Log.Debug("No wlan interface; no wireless networks.");
                return networks;
            }

            Guid interfaceGuid = _wlanInterface.WlanInterfaceInfo.InterfaceGuid;
            IntPtr networkList = IntPtr.Zero;
            try
            {
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanGetAvailableNetworkList(_wlanInterface.WlanHandle, ref interfaceGuid, 0, IntPtr.Zero, out networkList));
                var list = new WLAN_AVAILABLE_NETWORK_LIST(networkList);
                foreach (WLAN_AVAILABLE_NETWORK network in list.wlanAvailableNetwork.OrderByDescending(n => n.wlanSignalQuality))
                {
                    string ssid = GetSsid(network.dot11Ssid);
                    if (ssid.Length == 0 || networks.Any(n => n.SSID == ssid))
                    {
                        continue;
                    }
                    networks.Add(ToWifiInfo(ssid, network));
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to list the wireless networks.");
            }
            finally
            {
                if (networkList != IntPtr.Zero)
                {
                    Wlanapi.WlanFreeMemory(networkList);
                }
            }
            return networks;
        }

        /// <summary>
        /// Connects to the network named by wifiInfo.SSID with its password; authentication and encryption
        /// not given are taken from the visible network. True when the adapter took the request (the result
        /// follows in StatusChanged); false without an adapter, when the network is not visible, for
        /// enterprise (802.1X) networks, or when the adapter refuses.
        /// </summary>
        public bool ConnectToWirelessNetwork(CalrevelWifiInfo wifiInfo)
        {
            if (wifiInfo == null || string.IsNullOrEmpty(wifiInfo.SSID))
            {
                Log.Warn("No wireless network given to connect to.");
                return false;
            }
            if (!HasInterface())
            {
                Log.Warn("No wlan interface; not connecting to {0}.", wifiInfo.SSID);
                return false;
            }

            lock (_sync)
            {
                _isConnectionWanted = true;
                UpdateWapFallBack();
            }

            List<CalrevelWifiInfo> networks = GetWirelessNetworks();
            CalrevelWifiInfo network = networks.FirstOrDefault(n => n.SSID == wifiInfo.SSID);
            if (network == null)
            {
                Log.Warn("Wireless network {0} is not visible ({1} networks are).", wifiInfo.SSID, networks.Count);
                SetStatus(networks.Count == 0 ? CalrevelWifiStatus.NoBSSNearby : CalrevelWifiStatus.NoAPWithSsid);
                return false;
            }
            if (wifiInfo.SecurityType == WifiSecurityType.WPAEnterprise || network.SecurityType == WifiSecurityType.WPAEnterprise)
            {
                Log.Warn("Wireless network {0} uses enterprise (802.1X) security, which is not supported.", wifiInfo.SSID);
                SetStatus(CalrevelWifiStatus.FailToSetWifiProfile);
                return false;
            }

            string profileXml = MakeProfileXml(wifiInfo, network);
            SaveProfile(profileXml);

            IntPtr handle = _wlanInterface.WlanHandle;
            Guid interfaceGuid = _wlanInterface.WlanInterfaceInfo.InterfaceGuid;
            try
            {
                uint reasonCode;
                uint result = Wlanapi.WlanSetProfile(handle, ref interfaceGuid, 0, profileXml, null, true, IntPtr.Zero, out reasonCode);
                if (result != 0)
                {
                    Log.Error("Failed to set the wifi profile for {0}: error {1}, reason 0x{2:X8}.", wifiInfo.SSID, result, reasonCode);
                    SetStatus(CalrevelWifiStatus.FailToSetWifiProfile);
                    return false;
                }

                var parameters = new WLAN_CONNECTION_PARAMETERS
                {
                    wlanConnectionMode = WLAN_CONNECTION_MODE.wlan_connection_mode_profile,
                    strProfile = wifiInfo.SSID,
                    dot11BssType = network.NetworkType == "IBSS" ? DOT11_BSS_TYPE.dot11_BSS_type_independent : DOT11_BSS_TYPE.dot11_BSS_type_infrastructure
                };
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanConnect(handle, ref interfaceGuid, ref parameters, IntPtr.Zero));
                Log.Info("Connecting to wireless network {0}.", wifiInfo.SSID);
                SetStatus(CalrevelWifiStatus.Connecting);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to connect to wireless network {0}.", wifiInfo.SSID);
                SetStatus(CalrevelWifiStatus.Disconnected);
                return false;
            }
        }

        private bool HasInterface()
        {
            return _wlanInterface.WlanHandle != IntPtr.Zero && _wlanInterface.WlanInterfaceInfo.InterfaceGuid != Guid.Empty;
        }

        private void OnWlanNotification(WLAN_NOTIFICATION_DATA notification)
        {
            try
            {
                if (notification.notificationSource == WLAN_NOTIFICATION_SOURCE.ACM)
                {
                    OnAcmNotification((WLAN_NOTIFICATION_CODE_ACM)notification.notificationCode, notification);
                }
                else if (notification.notificationSource == WLAN_NOTIFICATION_SOURCE.MSM &&
                         (WLAN_NOTIFICATION_CODE_MSM)notification.notificationCode == WLAN_NOTIFICATION_CODE_MSM.wlan_notification_msm_signal_quality_change)
                {
                    // The data is the signal quality, a ULONG from 0 (-100 dBm) to 100 (-50 dBm).
                    int quality = Marshal.ReadInt32(notification.dataPtr);
                    Action<CalrevelWifiSignalStrength> handler = SignalStrengthChanged;
                    if (handler != null)
                    {
                        handler(new CalrevelWifiSignalStrength { SignalStrength = quality, WifiSignalStrength = ToSignalStrength(quality) });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to handle a wlan notification.");
            }
        }

        private void OnAcmNotification(WLAN_NOTIFICATION_CODE_ACM code, WLAN_NOTIFICATION_DATA notification)
        {
            switch (code)
            {
                case WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_start:
                    SetStatus(CalrevelWifiStatus.Connecting);
                    break;
                case WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_complete:
                case WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_attempt_fail:
                    var data = new WLAN_CONNECTION_NOTIFICATION_DATA(notification.dataPtr, notification.dataSize);
                    SetStatus(data.wlanReasonCode == 0 && code == WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_complete
                        ? CalrevelWifiStatus.Connected
                        : ToFailureStatus(data.wlanReasonCode));
                    break;
                case WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_disconnected:
                    SetStatus(CalrevelWifiStatus.Disconnected);
                    break;
            }
        }

        private void SetStatus(CalrevelWifiStatus status)
        {
            lock (_sync)
            {
                if (_status == status)
                {
                    return;
                }
                _status = status;
                UpdateWapFallBack();
            }

            Log.Info("Wifi status: {0}.", status);
            Action<CalrevelWifiStatus> handler = StatusChanged;
            if (handler != null)
            {
                handler(status);
            }
        }

        /// <summary>
        /// Arms the fall-back timer while a wanted connection is not up, and disarms it once it is. Called
        /// under _sync.
        /// </summary>
        private void UpdateWapFallBack()
        {
            if (_status == CalrevelWifiStatus.Connected || !_isConnectionWanted || _wapFallBackInMinutes <= 0)
            {
                _isWapFallBackArmed = false;
                _wapFallBackTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            else if (!_isWapFallBackArmed)
            {
                _isWapFallBackArmed = true;
                _wapFallBackTimer.Change(TimeSpan.FromMinutes(_wapFallBackInMinutes), Timeout.InfiniteTimeSpan);
            }
        }

        private void OnWapFallBackTimer(object state)
        {
            lock (_sync)
            {
                if (!_isWapFallBackArmed)
                {
                    return;
                }
                _isWapFallBackArmed = false;
            }

            Log.Warn("No wifi connection for {0} minute(s); falling back to the access point.", _wapFallBackInMinutes);
            EventHandler handler = WapFallBack;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void SaveProfile(string profileXml)
        {
            try
            {
                File.WriteAllText(_configFile, profileXml);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to save the wifi profile to {0}.", _configFile);
            }
        }

        private static CalrevelWifiStatus ToFailureStatus(uint reasonCode)
        {
            switch (reasonCode)
            {
                case WLAN_REASON_CODE_MSMSEC_PSK_MISMATCH_SUSPECTED:
                case WLAN_REASON_CODE_KEY_MISMATCH:
                    return CalrevelWifiStatus.WrongPassword;
                case WLAN_REASON_CODE_NOT_VISIBLE:
                case WLAN_REASON_CODE_NETWORK_NOT_AVAILABLE:
                    return CalrevelWifiStatus.NoAPWithSsid;
                default:
                    return CalrevelWifiStatus.Disconnected;
            }
        }

        /// <summary>
        /// Quality 0-24 is the lowest of the four levels, 75-100 the highest, in the enum's order.
        /// </summary>
        private static WifiSignalStrengthEnum ToSignalStrength(int quality)
        {
            if (quality < 25)
            {
                return WifiSignalStrengthEnum.Crappy;
            }
            if (quality < 50)
            {
                return WifiSignalStrengthEnum.OK;
            }
            if (quality < 75)
            {
                return WifiSignalStrengthEnum.SemiOk;
            }
            return WifiSignalStrengthEnum.Awesomeness;
        }

        private static string GetSsid(DOT11_SSID ssid)
        {
            string name = ssid.ucSSID ?? string.Empty;
            return name.Length > ssid.uSSIDLength ? name.Substring(0, (int)ssid.uSSIDLength) : name;
        }

        /// <summary>
        /// The network in the terms of a WLAN profile (connectionType, authentication, encryption).
        /// </summary>
        private static CalrevelWifiInfo ToWifiInfo(string ssid, WLAN_AVAILABLE_NETWORK network)
        {
            var info = new CalrevelWifiInfo
            {
                SSID = ssid,
                NetworkType = network.dot11BssType == DOT11_BSS_TYPE.dot11_BSS_type_independent ? "IBSS" : "ESS",
                SecurityType = WifiSecurityType.Unknown
            };

            switch (network.dot11DefaultAuthAlgorithm)
            {
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_OPEN: info.Authentication = "open"; break;
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_SHARED_KEY: info.Authentication = "shared"; break;
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA: info.Authentication = "WPA"; info.SecurityType = WifiSecurityType.WPAEnterprise; break;
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_WPA_PSK: info.Authentication = "WPAPSK"; info.SecurityType = WifiSecurityType.WPAPersonal; break;
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_RSNA: info.Authentication = "WPA2"; info.SecurityType = WifiSecurityType.WPAEnterprise; break;
                case DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_RSNA_PSK: info.Authentication = "WPA2PSK"; info.SecurityType = WifiSecurityType.WPAPersonal; break;
                default: info.Authentication = network.dot11DefaultAuthAlgorithm.ToString(); break;
            }

            switch (network.dot11DefaultCipherAlgorithm)
            {
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_NONE: info.Encryption = "none"; break;
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP40:
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP104:
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP: info.Encryption = "WEP"; break;
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_TKIP: info.Encryption = "TKIP"; break;
                case DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_CCMP: info.Encryption = "AES"; break;
                default: info.Encryption = network.dot11DefaultCipherAlgorithm.ToString(); break;
            }

            if (!network.bSecurityEnabled)
            {
                info.SecurityType = WifiSecurityType.Open;
            }
            return info;
        }

        /// <summary>
        /// A WLAN profile (WLANProfile v1) named after the SSID, with the password as its shared key.
        /// </summary>
        private static string MakeProfileXml(CalrevelWifiInfo wifiInfo, CalrevelWifiInfo network)
        {
            XNamespace ns = ProfileNamespace;
            string networkType = network.NetworkType;
            string authentication = wifiInfo.Authentication ?? network.Authentication;
            string encryption = wifiInfo.Encryption ?? network.Encryption;

            var security = new XElement(ns + "security",
                new XElement(ns + "authEncryption",
                    new XElement(ns + "authentication", authentication),
                    new XElement(ns + "encryption", encryption),
                    new XElement(ns + "useOneX", "false")));
            if (encryption != "none")
            {
                security.Add(new XElement(ns + "sharedKey",
                    new XElement(ns + "keyType", encryption == "WEP" ? "networkKey" : "passPhrase"),
                    new XElement(ns + "protected", "false"),
                    new XElement(ns + "keyMaterial", wifiInfo.Password ?? string.Empty)));
            }

            var profile = new XElement(ns + "WLANProfile",
                new XElement(ns + "name", wifiInfo.SSID),
                new XElement(ns + "SSIDConfig", new XElement(ns + "SSID", new XElement(ns + "name", wifiInfo.SSID))),
                new XElement(ns + "connectionType", networkType),
                new XElement(ns + "connectionMode", networkType == "IBSS" ? "manual" : "auto"),
                new XElement(ns + "MSM", security));
            return "<?xml version=\"1.0\"?>" + Environment.NewLine + profile;
        }
    }
}
