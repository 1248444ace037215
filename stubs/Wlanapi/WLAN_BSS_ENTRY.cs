// STAND-IN: the Windows SDK's WLAN_BSS_ENTRY (wlanapi.h), as 021 uses it; its native size is 360 bytes, the
// step WLAN_BSS_LIST reads entries by. The WLAN_RATE_SET member is written out as its two fields.
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Information about one basic service set (BSS).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_BSS_ENTRY
    {
        public DOT11_SSID dot11Ssid;
        public uint uPhyId;
        public DOT11_MAC_ADDRESS dot11Bssid;
        public DOT11_BSS_TYPE dot11BssType;
        /// <summary>
        /// A DOT11_PHY_TYPE value.
        /// </summary>
        public uint dot11BssPhyType;
        /// <summary>
        /// The received signal strength in dBm.
        /// </summary>
        public int lRssi;
        /// <summary>
        /// The link quality, 0 to 100.
        /// </summary>
        public uint uLinkQuality;
        [MarshalAs(UnmanagedType.U1)]
        public bool bInRegDomain;
        public ushort usBeaconPeriod;
        public ulong ullTimestamp;
        public ulong ullHostTimestamp;
        public ushort usCapabilityInformation;
        public uint ulChCenterFrequency;
        /// <summary>
        /// WLAN_RATE_SET.uRateSetLength: the number of bytes used in usRateSet.
        /// </summary>
        public uint uRateSetLength;
        /// <summary>
        /// WLAN_RATE_SET.usRateSet.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
        public ushort[] usRateSet;
        public uint ulIeOffset;
        public uint ulIeSize;
    }
}
