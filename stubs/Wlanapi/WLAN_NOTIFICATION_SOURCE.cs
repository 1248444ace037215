// STAND-IN: the Windows SDK's WLAN_NOTIFICATION_SOURCE_* flags (wlanapi.h, l2cmn.h), as 021 uses them.
using System;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// The sources of WLAN notifications.
    /// </summary>
    [Flags]
    public enum WLAN_NOTIFICATION_SOURCE : uint
    {
        None = 0,
        /// <summary>802.1X module.</summary>
        OneX = 0x00000004,
        /// <summary>Auto-configuration module (connections, scans, profiles).</summary>
        ACM = 0x00000008,
        /// <summary>Media-specific module (association, signal quality).</summary>
        MSM = 0x00000010,
        Security = 0x00000020,
        IHV = 0x00000040,
        /// <summary>Wireless hosted network.</summary>
        HNWK = 0x00000080,
        All = 0x0000FFFF
    }
}
