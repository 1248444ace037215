using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// Reads the server's capability sets and makes the client's default sets (MS-RDPBCGR 2.2.7).
    /// The defaults state what this client handles: fast-path output, bitmap updates, the primary
    /// orders OrderUpdateType reads (DstBlt, PatBlt/OpaqueRect, ScrBlt, MemBlt) with a revision 2
    /// bitmap cache, no glyph, brush or offscreen caches, and scancode and mouse input sent over
    /// fast-path.
    /// </summary>
    public static class CapabilitySetFactory
    {
        /// <summary>
        /// Reads one set whose type has just been read: its length, then its body.
        /// </summary>
        public static CapabilitySet Create(ushort type, MemoryStream ms)
        {
            ushort length = LittleEndian.ReadUInt16(ms);
            if (length < 4)
            {
                return null;
            }
            byte[] data = new byte[length - 4];
            LittleEndian.Read(data, ms);
            return new CapabilitySet(type, data);
        }

        /// <summary>
        /// The client's default set of the given type.
        /// </summary>
        public static CapabilitySet Create(ushort type)
        {
            MemoryStream ms = new MemoryStream();
            switch (type)
            {
                case CapabilitySet.CapabilitySetType.CAPSTYPE_GENERAL:
                    LittleEndian.WriteUInt16(1, ms);            // osMajorType: OSMAJORTYPE_WINDOWS
                    LittleEndian.WriteUInt16(3, ms);            // osMinorType: OSMINORTYPE_WINDOWS_NT
                    LittleEndian.WriteUInt16(0x0200, ms);       // protocolVersion
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsA
                    LittleEndian.WriteUInt16(0, ms);            // generalCompressionTypes
                    LittleEndian.WriteUInt16(0x0005, ms);       // extraFlags: FASTPATH_OUTPUT_SUPPORTED | LONG_CREDENTIALS_SUPPORTED
                    LittleEndian.WriteUInt16(0, ms);            // updateCapabilityFlag
                    LittleEndian.WriteUInt16(0, ms);            // remoteUnshareFlag
                    LittleEndian.WriteUInt16(0, ms);            // generalCompressionLevel
                    ms.WriteByte(0);                            // refreshRectSupport
                    ms.WriteByte(0);                            // suppressOutputSupport
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAP:
                    LittleEndian.WriteUInt16(24, ms);           // preferredBitsPerPixel
                    LittleEndian.WriteUInt16(1, ms);            // receive1BitPerPixel
                    LittleEndian.WriteUInt16(1, ms);            // receive4BitsPerPixel
                    LittleEndian.WriteUInt16(1, ms);            // receive8BitsPerPixel
                    LittleEndian.WriteUInt16(1920, ms);         // desktopWidth
                    LittleEndian.WriteUInt16(1080, ms);         // desktopHeight
                    LittleEndian.WriteUInt16(0, ms);            // pad2octets
                    LittleEndian.WriteUInt16(1, ms);            // desktopResizeFlag
                    LittleEndian.WriteUInt16(1, ms);            // bitmapCompressionFlag
                    ms.WriteByte(0);                            // highColorFlags
                    ms.WriteByte(0);                            // drawingFlags
                    LittleEndian.WriteUInt16(1, ms);            // multipleRectangleSupport
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsB
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_ORDER:
                    ms.Write(new byte[16], 0, 16);              // terminalDescriptor
                    LittleEndian.WriteUInt32(0, ms);            // pad4octetsA
                    LittleEndian.WriteUInt16(1, ms);            // desktopSaveXGranularity
                    LittleEndian.WriteUInt16(20, ms);           // desktopSaveYGranularity
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsA
                    LittleEndian.WriteUInt16(1, ms);            // maximumOrderLevel
                    LittleEndian.WriteUInt16(0, ms);            // numberFonts
                    LittleEndian.WriteUInt16(0x0022, ms);       // orderFlags: NEGOTIATEORDERSUPPORT | COLORINDEXSUPPORT
                    byte[] orderSupport = new byte[32];
                    orderSupport[0x00] = 1;                     // TS_NEG_DSTBLT_INDEX
                    orderSupport[0x01] = 1;                     // TS_NEG_PATBLT_INDEX (PatBlt and OpaqueRect)
                    orderSupport[0x02] = 1;                     // TS_NEG_SCRBLT_INDEX
                    orderSupport[0x03] = 1;                     // TS_NEG_MEMBLT_INDEX
                    ms.Write(orderSupport, 0, orderSupport.Length);
                    LittleEndian.WriteUInt16(0, ms);            // textFlags
                    LittleEndian.WriteUInt16(0, ms);            // orderSupportExFlags
                    LittleEndian.WriteUInt32(0, ms);            // pad4octetsB
                    LittleEndian.WriteUInt32(0, ms);            // desktopSaveSize
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsC
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsD
                    LittleEndian.WriteUInt16(0, ms);            // textANSICodePage
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsE
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAPCACHE:
                    ms.Write(new byte[36], 0, 36);              // no bitmap cache: every cell count is zero
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAPCACHE_REV2:
                    LittleEndian.WriteUInt16(0, ms);            // CacheFlags: no persistent keys
                    ms.WriteByte(0);                            // pad2
                    ms.WriteByte(3);                            // NumCellCaches
                    LittleEndian.WriteUInt32(600, ms);          // BitmapCache0CellInfo: 600 entries
                    LittleEndian.WriteUInt32(600, ms);          // BitmapCache1CellInfo: 600 entries
                    LittleEndian.WriteUInt32(2048, ms);         // BitmapCache2CellInfo: 2048 entries
                    ms.Write(new byte[20], 0, 20);              // BitmapCache3-4CellInfo, Pad3
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_POINTER:
                    LittleEndian.WriteUInt16(1, ms);            // colorPointerFlag
                    LittleEndian.WriteUInt16(20, ms);           // colorPointerCacheSize
                    LittleEndian.WriteUInt16(21, ms);           // pointerCacheSize
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_INPUT:
                    LittleEndian.WriteUInt16(0x0029, ms);       // inputFlags: SCANCODES | FASTPATH_INPUT | FASTPATH_INPUT2
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsA
                    LittleEndian.WriteUInt32(0x0409, ms);       // keyboardLayout
                    LittleEndian.WriteUInt32(4, ms);            // keyboardType
                    LittleEndian.WriteUInt32(0, ms);            // keyboardSubType
                    LittleEndian.WriteUInt32(12, ms);           // keyboardFunctionKey
                    ms.Write(new byte[64], 0, 64);              // imeFileName
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_BRUSH:
                    LittleEndian.WriteUInt32(0, ms);            // brushSupportLevel: BRUSH_DEFAULT
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_GLYPHCACHE:
                    ms.Write(new byte[44], 0, 44);              // glyphCache, fragCache: none
                    LittleEndian.WriteUInt16(0, ms);            // glyphSupportLevel: GLYPH_SUPPORT_NONE
                    LittleEndian.WriteUInt16(0, ms);            // pad2octets
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_VIRTUALCHANNEL:
                    LittleEndian.WriteUInt32(0, ms);            // flags: VCCAPS_NO_COMPR
                    LittleEndian.WriteUInt32(1600, ms);         // VCChunkSize
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_SOUND:
                    LittleEndian.WriteUInt16(0, ms);            // soundFlags
                    LittleEndian.WriteUInt16(0, ms);            // pad2octetsA
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_SHARE:
                    LittleEndian.WriteUInt16(0, ms);            // nodeId
                    LittleEndian.WriteUInt16(0, ms);            // pad2octets
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_FONT:
                    LittleEndian.WriteUInt16(1, ms);            // fontSupportFlags: FONTSUPPORT_FONTLIST
                    LittleEndian.WriteUInt16(0, ms);            // pad2octets
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_CONTROL:
                    LittleEndian.WriteUInt16(0, ms);            // controlFlags
                    LittleEndian.WriteUInt16(0, ms);            // remoteDetachFlag
                    LittleEndian.WriteUInt16(2, ms);            // controlInterest: CONTROLPRIORITY_NEVER
                    LittleEndian.WriteUInt16(2, ms);            // detachInterest: CONTROLPRIORITY_NEVER
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_COLORCACHE:
                    LittleEndian.WriteUInt16(6, ms);            // colorTableCacheSize
                    LittleEndian.WriteUInt16(0, ms);            // pad2octets
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_WINDOWACTIVATION:
                    ms.Write(new byte[8], 0, 8);                // help and window manager key flags
                    break;
                case CapabilitySet.CapabilitySetType.CAPSTYPE_OFFSCREENCACHE:
                    LittleEndian.WriteUInt32(0, ms);            // offscreenSupportLevel: none
                    LittleEndian.WriteUInt16(0, ms);            // offscreenCacheSize
                    LittleEndian.WriteUInt16(0, ms);            // offscreenCacheEntries
                    break;
                default:
                    throw new ArgumentException(string.Format("No client default for capability set type {0}", type));
            }
            return new CapabilitySet(type, ms.ToArray());
        }
    }
}
