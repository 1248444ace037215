// STAND-IN: the Windows SDK's WLAN_INTERFACE_INFO (wlanapi.h), as 021 uses it. Its native size is 532 bytes
// (a 16-byte GUID, 256 UTF-16 characters, a 4-byte state): WLAN_INTERFACE_INFO_LIST steps by 532.
using System;
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Contains information about a wireless LAN interface.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WLAN_INTERFACE_INFO
    {
        /// <summary>
        /// The GUID of the interface.
        /// </summary>
        public Guid InterfaceGuid;
        /// <summary>
        /// The description of the interface.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strInterfaceDescription;
        /// <summary>
        /// The current state of the interface.
        /// </summary>
        public WLAN_INTERFACE_STATE isState;
    }
}
