// STAND-IN: the Windows SDK's WLAN_PROFILE_INFO (wlanapi.h), as 021 uses it. WLAN_PROFILE_INFO_LIST steps by
// Marshal.SizeOf of this struct, which equals the native 516 bytes (256 UTF-16 characters, 4-byte flags).
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Basic information about a profile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WLAN_PROFILE_INFO
    {
        /// <summary>
        /// The name of the profile.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;
        /// <summary>
        /// WLAN_PROFILE_GROUP_POLICY (1), WLAN_PROFILE_USER (2).
        /// </summary>
        public uint dwFlags;
    }
}
