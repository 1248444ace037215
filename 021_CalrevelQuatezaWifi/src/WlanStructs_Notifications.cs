using System;
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    #region WLAN_INTERFACE_INFO_LIST

    /// <summary>
    /// Contains information about wireless LAN interface.
    /// This is also known as the 'WLAN_INTERFACE_INFO_LIST' structure.
    /// 
    /// </summary>
    
    public struct WLAN_INTERFACE_INFO_LIST
    {
        /// <summary>
        /// The number of items in the InterfaceInfo array.
        /// </summary>
        public int dwNumberOfItems;
        /// <summary>
        /// Index to the first element to be displayed.
        /// </summary>
        public int dwIndex;
        /// <summary>
        /// calculated field, not a part of the actual structure
        /// </summary>
        public WLAN_INTERFACE_INFO[] InterfaceInfo;

        /// <summary>
        /// creates a WLAN_INTERFACE_INFO_LIST from a pointer to the structure returned by the WlanEnumInterfaces() function.
        /// </summary>
        /// <param name="pList">pointer to the structure returned by the WlanEnumInterfaces() function</param>
        public WLAN_INTERFACE_INFO_LIST(IntPtr pList)
        {
            // The list header is two 32-bit integers: the item count at byte 0 and the current
            // index at byte 4. The items follow from byte 8.
            this.dwNumberOfItems = Marshal.ReadInt32(pList, 0);
            this.dwIndex = Marshal.ReadInt32(pList, 4);
            // A count of zero gives an empty array, and the loop below does not run.
            this.InterfaceInfo = new WLAN_INTERFACE_INFO[this.dwNumberOfItems];

            for (int i = 0; i < dwNumberOfItems; i++)
            {
                // Each native WLAN_INTERFACE_INFO takes 532 bytes: a 16-byte GUID, a 256-character
                // UTF-16 description (512 bytes) and a 4-byte state. For example, item 2 starts at
                // 8 + 2 * 532 = 1072. The stride is fixed here, not taken from Marshal.SizeOf, so
                // it must stay equal to the native element size.
                IntPtr pThis = new IntPtr(pList.ToInt64() + i * 532 + 8);
                WLAN_INTERFACE_INFO wii;
                wii = new WLAN_INTERFACE_INFO();
                wii = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(pThis, typeof(WLAN_INTERFACE_INFO));
                InterfaceInfo[i] = wii;
            }
        }
    }

    #endregion

    #region WLAN_PROFILE_INFO_LIST

    /// <summary>
    /// Contains all the known profiles for a specific wireless LAN interface.
    /// This is also known as the 'WLAN_PROFILE_INFO_LIST' structure.
    /// </summary>
    public struct WLAN_PROFILE_INFO_LIST
    {
        /// <summary>
        /// The number of items in the ProfileInfo array.
        /// </summary>
        public uint dwNumberOfItems;
        /// <summary>
        /// Index to the first element to be displayed.
        /// </summary>
        public uint dwIndex;
        /// <summary>
        /// calculated field, not a part of the actual structure
        /// </summary>
        public WLAN_PROFILE_INFO[] ProfileInfo;

        /// <summary>
        /// creates a WLAN_PROFILE_INFO_LIST from a pointer to the structure returned by the WlanGetProfileList() function.
        /// </summary>
        /// <param name="ppProfileList">pointer to the structure returned by the WlanGetProfileList() function</param>
        public WLAN_PROFILE_INFO_LIST(IntPtr ppProfileList)
        {
            // The count is read at byte 0 and cast to uint. The index is read at byte 4.
            this.dwNumberOfItems = (uint)Marshal.ReadInt32(ppProfileList);
            this.dwIndex = (uint)Marshal.ReadInt32(ppProfileList, 4);
            this.ProfileInfo = new WLAN_PROFILE_INFO[this.dwNumberOfItems];

            // Profile entries begin 8 bytes in, after the two header integers.
            IntPtr ppThis = new IntPtr(ppProfileList.ToInt64() + 8);
            // The stride comes from the managed struct size. WLAN_PROFILE_INFO's managed layout
            // must therefore match the native element, or every entry after the first is read from
            // the wrong place.
            int sizeOfWlanProfileInfo = Marshal.SizeOf(typeof(WLAN_PROFILE_INFO));

            for (int i = 0; i < this.dwNumberOfItems; i++)
            {
                // Entry i starts at base + 8 + i * size. For example, entry 3 starts at base + 8 +
                // 3 * size.
                IntPtr pProfileInfo = new IntPtr(ppThis.ToInt64() + (i * sizeOfWlanProfileInfo));
                ProfileInfo[i] = (WLAN_PROFILE_INFO)Marshal.PtrToStructure(pProfileInfo, typeof(WLAN_PROFILE_INFO));
            }
        }
    }

    #endregion

    #region WLAN_AVAILABLE_NETWORK_LIST
    /// <summary>
    /// Contains a list of basic service set (BSS) network information about all visible networks that are not filtered out by 
    /// the native 802.11 wireless LAN service.
    /// This is also known as the 'WLAN_AVAILABLE_NETWORK_LIST' structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WLAN_AVAILABLE_NETWORK_LIST
    {
        /// <summary>
        /// The number of items in the wlanAvailableNetwork array.
        /// </summary>
        internal uint dwNumberOfItems;

        /// <summary>
        /// Index to the first element to be displayed.
        /// </summary>
        internal uint dwIndex;

        /// <summary>
        /// calculated field, not a part of the actual structure
        /// </summary>
        internal WLAN_AVAILABLE_NETWORK[] wlanAvailableNetwork;

        /// <summary>
        /// creates a WLAN_AVAILABLE_NETWORK_LIST from a pointer to the structure returned by the WlanGetAvailableNetworkList() function.
        /// </summary>
        /// <param name="ppAvailableNetworkList">pointer to the structure returned by the WlanGetAvailableNetworkList() function.</param>
        internal WLAN_AVAILABLE_NETWORK_LIST(IntPtr ppAvailableNetworkList)
        {
            // The header has the same shape as the other lists: the count at byte 0, the index at
            // byte 4, and items from byte 8.
            dwNumberOfItems = (uint)Marshal.ReadInt32(ppAvailableNetworkList);
            dwIndex = (uint)Marshal.ReadInt32(ppAvailableNetworkList, 4);
            wlanAvailableNetwork = new WLAN_AVAILABLE_NETWORK[(int)dwNumberOfItems];

            for (int i = 0; i < (long)dwNumberOfItems; i++)
            {
                // Entry i is read at base + 8 + i * Marshal.SizeOf(WLAN_AVAILABLE_NETWORK). The
                // managed layout of that struct must match the native one.
                IntPtr ppWlanAvailableNetwork = new IntPtr(ppAvailableNetworkList.ToInt64() + (i * Marshal.SizeOf(typeof(WLAN_AVAILABLE_NETWORK))) + 8);
                wlanAvailableNetwork[i] = (WLAN_AVAILABLE_NETWORK)Marshal.PtrToStructure(ppWlanAvailableNetwork, typeof(WLAN_AVAILABLE_NETWORK));
            }
        }
    }
    #endregion

    #region DOT11_MAC_ADDRESS
    /// <summary>
    ///  Defines the DOT11_MAC_ADDRESS structure, which is a six-byte array that contains the physical address of an 802.11 station.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DOT11_MAC_ADDRESS
    {
        /// <summary>
        ///  A six-byte array that contains the physical address of an 802.11 station.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac;
    }
    #endregion

    #region DOT11_BSS_TYPE

    /// <summary>
    /// Indicates an 802.11 basic service set (BSS) type.
    /// This is also known as the 'DOT11_BSS_TYPE' enum.
    /// </summary>

    public enum DOT11_BSS_TYPE
    {
        /// <summary>
        /// Indicates an infrastructure BSS network.
        /// </summary>
        dot11_BSS_type_infrastructure = 1,
        /// <summary>
        /// Indicates an independent BSS (IBSS) network.
        /// </summary>
        dot11_BSS_type_independent = 2,
        /// <summary>
        /// Any BSS network.
        /// </summary>
        dot11_BSS_type_any = 3
    }
    #endregion

    #region WLAN_CONNECTION_MODE
    /// <summary>
    /// The mode of wireless LAN connected service includes profile, temporary profile,
    /// discovery, and auto.
    /// This is also known as the 'WLAN_CONNECTION_MODE' enum.
    /// </summary>

    public enum WLAN_CONNECTION_MODE
    {
        /// <summary>
        /// A profile will be used to make the connection.
        /// </summary>
        wlan_connection_mode_profile,
        /// <summary>
        /// A temporary profile will be used to make the connection.
        /// </summary>
        wlan_connection_mode_temporary_profile,
        /// <summary>
        /// Use secure discovery to make the connection. Secure discovery is a process to
        /// discover wireless LAN networks that require the wireless security settings to
        /// be preconfigured.
        /// </summary>
        wlan_connection_mode_discovery_secure,
        /// <summary>
        /// Use unsecure discovery to make the connection. Unsecure discovery is a process to
        /// discover wireless LAN networks that don't require that wireless security
        /// settings to be preconfigured.
        /// </summary>
        wlan_connection_mode_discovery_unsecure,
        /// <summary>
        /// The wireless LAN service auto-connects the network. The wireless LAN service 
        /// automatically scans for visible wireless LAN networks and connects to the 
        /// preferred network. If it fails, a network is selected based on automatic connection criteria.
        /// </summary>
        wlan_connection_mode_auto,
        /// <summary>
        /// Only used by wireless LAN services to mark the end of the defined members of
        /// the WLAN_CONNECTION_MODE enumeration.
        /// </summary>
        wlan_connection_mode_invalid
    }
    #endregion

    #region WLAN_NOTIFICATION_DATA
    /// <summary>
    /// Contains data used by the WlanRegisterNotification() callback.
    /// This is also known as the 'WLAN_NOTIFICATION_DATA' structure.
    /// </summary>
    public struct WLAN_NOTIFICATION_DATA
    {
        /// <summary>
        /// The notification source. This can be one of the WLAN_NOTIFICATION_SOURCE constants.
        /// </summary>
        public WLAN_NOTIFICATION_SOURCE notificationSource;
        /// <summary>
        /// The notification code that is identified by the 'notificationSource' member. Use the NotificationCode property to get internally mapped enum based on NotificationCode
        /// </summary>
        public int notificationCode;
        /// <summary>
        /// The GUID of the interface that is posting the notification.
        /// </summary>
        public Guid interfaceGuid;
        /// <summary>
        /// The size in bytes of the notification data.
        /// </summary>
        public int dataSize;
        /// <summary>
        /// A pointer to the notification data.
        /// </summary>
        public IntPtr dataPtr;

        /// <summary>
        /// returns the notification code mapped to the corresponding enum
        /// </summary>
        public object NotificationCode
        {
            // The result is boxed. Only MSM and ACM codes are mapped to an enum; any other source
            // returns the raw int. Callers must check the type before casting.
            get
            {
                if (notificationSource == WLAN_NOTIFICATION_SOURCE.MSM)
                {
                    return (WLAN_NOTIFICATION_CODE_MSM)notificationCode;
                }
                if (notificationSource == WLAN_NOTIFICATION_SOURCE.ACM)
                {
                    return (WLAN_NOTIFICATION_CODE_ACM)notificationCode;
                }
                return notificationCode;
            }
        }
    }
    #endregion

    #region WLAN_MSM_NOTIFICATION_DATA
    /// <summary>
    /// Contains information about a wireless LAN security notification.
    /// This is also known as the 'WLAN_MSM_NOTIFICATION_DATA data' structure.
    /// </summary>
    public struct WLAN_MSM_NOTIFICATION_DATA
    {
        /// <summary>
        /// The mode of wireless LAN connection. This member contains a value from the 
        /// WLAN_CONNECTION_MODE enumeration type.
        /// </summary>
        public WLAN_CONNECTION_MODE wlanConnectionMode;
        /// <summary>
        /// The profile name. If the notification is WLAN_NOTIFICATION_ACM_PROFILE_CHANGE
        /// and the mode is wlan_connection_mode_discovery_security, unsecure, or auto,
        /// this name is created by the wireless LAN service.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String strProfileName;

        /// <summary>
        /// The SSID of the association. This member is an instance of the DOT11_SSID structure.
        /// </summary>
        public DOT11_SSID dot11Ssid;

        /// <summary>
        /// The BSS network type. This member contains a value from the DOT11_BSS_TYPE enumeration.
        /// </summary>
        public DOT11_BSS_TYPE dot11BssType;
        /// <summary>
        /// The MAC address of the access point or IBSS network. This member is an instance
        /// of the DOT11_MAC_ADDRESS structure.
        /// </summary>
        public DOT11_MAC_ADDRESS dot11MacAddr;
        /// <summary>
        /// Specifies whether security is enabled for this profile.
        /// </summary>
        public bool bSecurityEnabled;
        /// <summary>
        /// Specifies whether this is the first peer MAC address.
        /// </summary>
        public bool bFirstPeer;
        /// <summary>
        /// Specifies whether this is the last peer MAC address.
        /// </summary>
        public bool bLastPeer;
        /// <summary>
        /// The wireless LAN service provider (WLANSVC) reason code.
        /// This member is only valid when the 'notificationSource' parameter of the
        /// WLAN_NOTIFICATION_DATA Structure is WLAN_NOTIFICATION_SOURCE_MSM and
        /// the 'notificationCode' parameter of the WLAN_NOTIFICATION_DATA is
        /// wlan_notification_msm_disassociating or
        /// wlan_notification_msm_connected.
        /// See Appendix A: Wireless LAN Reason Codes, or wlanreasoncodes.h, for a definitive list
        /// of reason codes.
        /// </summary>
        public UInt32 wlanReasonCode;

        /// <summary>
        /// creates a WLAN_MSM_NOTIFICATION_DATA from the WLAN_MSM_NOTIFICATION_DATA structure obtained by parsing an IntPtr
        /// </summary>
        /// <param name="dataPtr">Pointer to a c++ WLAN_MSM_NOTIFICATION_DATA structure.</param>
        /// <param name="dataSize">The size of the WLAN_MSM_NOTIFICATION_DATA structure pointed to by dataPtr.</param>
        public WLAN_MSM_NOTIFICATION_DATA(IntPtr dataPtr, int dataSize)
        {
            // The fields are read one by one at hand-tracked offsets. A struct constructor must
            // assign every field before it returns. Offsets: mode 0, profile name 4, SSID 516, BSS
            // type 552, MAC 556, security 564, first peer 568, last peer 572, reason code 576.
            int iOffSet = 0;
            this.wlanConnectionMode = (WLAN_CONNECTION_MODE)Marshal.ReadInt32(dataPtr, 0); iOffSet += 4;
            IntPtr strProfileName = new IntPtr(dataPtr.ToInt64() + iOffSet);
            // Exactly 256 UTF-16 characters (512 bytes) are copied. A name shorter than that keeps
            // its trailing NUL characters in the string, so trim before comparing.
            this.strProfileName = Marshal.PtrToStringUni(strProfileName, 256); iOffSet += 512;
            IntPtr ssidPtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            // The offset advances by the managed size of DOT11_SSID. That is 4 + 32 = 36 bytes,
            // because its ANSI ByValTStr holds 32 bytes. So the SSID spans 516 to 552.
            this.dot11Ssid = (DOT11_SSID)Marshal.PtrToStructure(ssidPtr, typeof(DOT11_SSID)); iOffSet += Marshal.SizeOf(this.dot11Ssid);
            IntPtr bssTypePtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            this.dot11BssType = (DOT11_BSS_TYPE)Marshal.ReadInt32(bssTypePtr, 0); iOffSet += 4;
            IntPtr macAddrPtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            // The MAC address is 6 bytes, but the offset advances by 8. The next field is a 4-byte
            // BOOL aligned at 564, not 562.
            this.dot11MacAddr = (DOT11_MAC_ADDRESS)Marshal.PtrToStructure(macAddrPtr, typeof(DOT11_MAC_ADDRESS)); iOffSet += 8;
            IntPtr securityPtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            // A native BOOL is read as a 32-bit integer, and only positive values count as true.
            this.bSecurityEnabled = Marshal.ReadInt32(securityPtr) > 0 ? true : false; iOffSet += 4;
            IntPtr firstPeerPtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            this.bFirstPeer = Marshal.ReadInt32(firstPeerPtr) > 0 ? true : false; iOffSet += 4;
            IntPtr lastPeerPtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            this.bLastPeer = Marshal.ReadInt32(lastPeerPtr) > 0 ? true : false; iOffSet += 4;
            IntPtr reasonCodePtr = new IntPtr(dataPtr.ToInt64() + iOffSet);
            this.wlanReasonCode = (UInt32)Marshal.ReadInt32(reasonCodePtr);
        }
    }
    #endregion

    #region WLAN_CONNECTION_NOTIFICATION_DATA
    /// <summary>
    /// Contains information about a wireless LAN connection notification.
    /// This is also known as the 'WLAN_CONNECTION_NOTIFICATION_DATA' structure.
    /// </summary>

    public struct WLAN_CONNECTION_NOTIFICATION_DATA
    {
        /// <summary>
        /// The mode of wireless LAN connection. This member contains a value from the WLAN_CONNECTION_MODE enumeration.
        /// </summary>

        public WLAN_CONNECTION_MODE wlanConnectionMode;
        /// <summary>
        /// The profile name. If the notification is WLAN_NOTIFICATION_ACM_PROFILE_CHANGE
        /// and the mode is wlan_connection_mode_discovery_security, unsecure, or auto,
        /// this name is created by the wireless LAN service.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;
        /// <summary>
        /// The SSID of the association. This member is an instance of the DOT11_SSID structure.
        /// </summary>
        public DOT11_SSID dot11Ssid;
        /// <summary>
        /// The BSS network type. This member contains a value from the DOT11_BSS_TYPE enumeration.
        /// </summary>
        public DOT11_BSS_TYPE dot11BssType;
        /// <summary>
        /// Specifies whether security is enabled for this profile.
        /// </summary>
        public bool bSecurityEnabled;
        /// <summary>
        /// The wireless LAN service provider (WLANSVC) reason code.
        /// </summary>

        public uint wlanReasonCode;

        private readonly uint dwFlags;

        /// <summary>
        /// A UNICODE XML presentation of the profile that is being used to make the connection.
        /// If not NULL, this XML data is validated against the wlanconn.xsd schema.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileXml;

        /// <summary>
        ///  Creates a WLAN_CONNECTION_NOTIFICATION_DATA from the structure obtained by parsing an IntPtr
        /// </summary>
        /// <param name="dataPtr">Pointer to a c++ WLAN_CONNECTION_NOTIFICATION_DATA structure.</param>
        /// <param name="size">The size of the WLAN_CONNECTION_NOTIFICATION_DATA structure pointed to by dataPtr.</param>

        public WLAN_CONNECTION_NOTIFICATION_DATA(IntPtr dataPtr, int size)
        {
            // The layout is the same as the security data up to the BSS type, then it differs.
            // Offsets: mode 0, profile name 4, SSID 516, BSS type 552, security 556, reason code
            // 560, flags 564, profile XML 568.
            int iOffset = 0;
            this.wlanConnectionMode = (WLAN_CONNECTION_MODE)Marshal.ReadInt32(dataPtr, 0); iOffset += 4;
            IntPtr strProfileNamePtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            // Exactly 256 UTF-16 characters are copied, so a shorter name keeps its trailing NUL
            // characters.
            this.strProfileName = Marshal.PtrToStringUni(strProfileNamePtr, 256); iOffset += 512;
            IntPtr ssidPtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            this.dot11Ssid = (DOT11_SSID)Marshal.PtrToStructure(ssidPtr, typeof(DOT11_SSID)); iOffset += Marshal.SizeOf(this.dot11Ssid);
            IntPtr bssTypePtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            this.dot11BssType = (DOT11_BSS_TYPE)Marshal.ReadInt32(bssTypePtr, 0); iOffset += 4;
            IntPtr securityPtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            this.bSecurityEnabled = Marshal.ReadInt32(securityPtr) > 0 ? true : false; iOffset += 4;
            IntPtr reasonCodePtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            this.wlanReasonCode = (UInt32)Marshal.ReadInt32(reasonCodePtr); iOffset += 4;
            IntPtr flagsPtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            this.dwFlags = (UInt32)Marshal.ReadInt32(flagsPtr); iOffset += 4;
            IntPtr profileXmlPtr = new IntPtr(dataPtr.ToInt64() + iOffset);
            // The profile XML is read from byte 568 up to the end of the data given by size, as
            // UTF-16 characters, with any trailing NUL characters kept.
            this.strProfileXml = Marshal.PtrToStringUni(profileXmlPtr, Math.Max(0, (size - iOffset) / 2));
        }
    }
    #endregion
}
