// STAND-IN: the Windows SDK's WLAN_CONNECTION_PARAMETERS (wlanapi.h), as 021 passes it to WlanConnect.
using System;
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// The parameters of a connection request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_CONNECTION_PARAMETERS
    {
        public WLAN_CONNECTION_MODE wlanConnectionMode;
        /// <summary>
        /// The profile name (profile mode) or the profile XML (temporary profile mode).
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string strProfile;
        /// <summary>
        /// A DOT11_SSID*, or zero to take the SSID from the profile.
        /// </summary>
        public IntPtr pDot11Ssid;
        /// <summary>
        /// A DOT11_BSSID_LIST*, or zero for any BSS.
        /// </summary>
        public IntPtr pDesiredBssidList;
        public DOT11_BSS_TYPE dot11BssType;
        public uint dwFlags;
    }
}
