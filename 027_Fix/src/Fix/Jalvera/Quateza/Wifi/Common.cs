/*
 * Declares enums for the wifi mode, the network security type and the connection status. WifiType
 * gives several names to one value: Off and NotSet are both 0, AccessPoint and WifiHotspot equal
 * WAP, and WifiClient equals Wifi.
 */
namespace Fix.Jalvera.Quateza.Wifi
{
    public enum WifiType
    {
        NotSet = 0,
        WAP = 1,
        Wifi = 2,
        Miracast = 3,
        Off = 0,
        // Names the server's config and the settings validator use.
        AccessPoint = WAP,
        WifiHotspot = WAP,
        WifiClient = Wifi
    }

    public enum WifiSecurityType
    {
        Open,
        WPAPersonal,
        WPAEnterprise,
        WpaEnterprise = WPAEnterprise,
        Unknown = 999
    }
    public enum CalrevelWifiStatus
    {
        Unknown = 0,
        Connected,
        Disconnected,
        Connecting,
        SignalChange,
        NoBSSNearby,
        NoAPWithSsid,
        WrongPassword,
        FailToSetWifiProfile
    }
}
