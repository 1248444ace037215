using System;
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    #region WLAN_BSS_LIST 

    /// <summary>
    /// Contains a list of basic service set (BSS) entries.
    /// This is also known as the 'WLAN_BSS_LIST' structure.
    /// </summary>

    public struct WLAN_BSS_LIST
    {
        /// <summary>
        /// The size of the WLAN_BSS_LIST structure.
        /// </summary>
        public UInt32 dwTotalSize;
        /// <summary>
        /// The number of items in the wlanBssEntries array.
        /// </summary>
        public UInt32 dwNumberOfItems;
        /// <summary>
        /// calculated field, not a part of the actual structure
        /// </summary>
        public WLAN_BSS_ENTRY[] wlanBssEntries;

        /// <summary>
        ///  Creates a WLAN_BSS_LIST from the structure obtained by parsing an IntPtr
        /// </summary>
        /// <param name="pList">Pointer to a c++ WLAN_BSS_LIST structure.</param>
        public WLAN_BSS_LIST(IntPtr pList)
        {
            // This header differs from the other lists: the total size comes first, at byte 0, and
            // the item count second, at byte 4.
            dwTotalSize = (uint)Marshal.ReadInt32(pList, 0);
            dwNumberOfItems = (uint)Marshal.ReadInt32(pList, 4);
            wlanBssEntries = new WLAN_BSS_ENTRY[dwNumberOfItems];

            for (int i = 0; i < (long)dwNumberOfItems; i++)
            {
                // Entries are read at a fixed 360-byte stride from byte 8. For example, entry 2
                // starts at 8 + 2 * 360 = 728. The stride must equal the native entry size.
                IntPtr ppThis = new IntPtr(pList.ToInt64() + (i * 360) + 8);

                wlanBssEntries[i] = (WLAN_BSS_ENTRY)Marshal.PtrToStructure(ppThis, typeof(WLAN_BSS_ENTRY));
            }
        }

        /// <summary>
        /// Clears the WlanBssEntries array
        /// </summary>

        public void Cleanup()
        {
            // Each entry is reset to its default value, and the array keeps its length. A zero
            // count or a null array is skipped.
            if ((wlanBssEntries != null) && (dwNumberOfItems > 0))
            {
                Array.Clear(wlanBssEntries, 0, wlanBssEntries.Length);
            }
        }
    }
    #endregion

    #region DOT11_SSID

    /// <summary>
    /// Specifies an 802.11 Service Set Identifier (SSID).
    /// This is also known as the 'DOT11_SSID' structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DOT11_SSID
    {
        /// <summary>
        /// Specifies the length, in bytes, of an SSID string.
        /// </summary>
        public uint uSSIDLength;
        /// <summary>
        /// Specifies the SSID.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ucSSID;
    }
    #endregion
}
