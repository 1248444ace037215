// STAND-IN: the Windows SDK's WLAN_AVAILABLE_NETWORK (wlanapi.h), as 021 uses it. WLAN_AVAILABLE_NETWORK_LIST
// steps by Marshal.SizeOf of this struct, which equals the native 628 bytes.
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Information about a visible network.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WLAN_AVAILABLE_NETWORK
    {
        /// <summary>
        /// The profile for this network, if there is one.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;
        public DOT11_SSID dot11Ssid;
        public DOT11_BSS_TYPE dot11BssType;
        public uint uNumberOfBssids;
        public bool bNetworkConnectable;
        public uint wlanNotConnectableReason;
        public uint uNumberOfPhyTypes;
        /// <summary>
        /// The DOT11_PHY_TYPE values of the network (the first uNumberOfPhyTypes are used).
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] dot11PhyTypes;
        public bool bMorePhyTypes;
        /// <summary>
        /// The signal quality, 0 (-100 dBm) to 100 (-50 dBm).
        /// </summary>
        public uint wlanSignalQuality;
        public bool bSecurityEnabled;
        public DOT11_AUTH_ALGORITHM dot11DefaultAuthAlgorithm;
        public DOT11_CIPHER_ALGORITHM dot11DefaultCipherAlgorithm;
        /// <summary>
        /// WLAN_AVAILABLE_NETWORK_CONNECTED (1), WLAN_AVAILABLE_NETWORK_HAS_PROFILE (2).
        /// </summary>
        public uint dwFlags;
        public uint dwReserved;
    }
}
