using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// One capability set of the Demand Active / Confirm Active exchange (MS-RDPBCGR 2.2.1.13.1.1.1):
    /// its type and its body, the bytes after the 4-byte header. A set read from the server is kept
    /// as it came, so the Confirm Active echoes it; CapabilitySetFactory gives the client's own sets.
    /// </summary>
    public class CapabilitySet
    {
        /// <summary>
        /// capabilitySetType values.
        /// </summary>
        public static class CapabilitySetType
        {
            public const ushort CAPSTYPE_GENERAL = 0x0001;
            public const ushort CAPSTYPE_BITMAP = 0x0002;
            public const ushort CAPSTYPE_ORDER = 0x0003;
            public const ushort CAPSTYPE_BITMAPCACHE = 0x0004;
            public const ushort CAPSTYPE_CONTROL = 0x0005;
            public const ushort CAPSTYPE_WINDOWACTIVATION = 0x0007;
            public const ushort CAPSTYPE_POINTER = 0x0008;
            public const ushort CAPSTYPE_SHARE = 0x0009;
            public const ushort CAPSTYPE_COLORCACHE = 0x000A;
            public const ushort CAPSTYPE_SOUND = 0x000C;
            public const ushort CAPSTYPE_INPUT = 0x000D;
            public const ushort CAPSTYPE_FONT = 0x000E;
            public const ushort CAPSTYPE_BRUSH = 0x000F;
            public const ushort CAPSTYPE_GLYPHCACHE = 0x0010;
            public const ushort CAPSTYPE_OFFSCREENCACHE = 0x0011;
            public const ushort CAPSTYPE_BITMAPCACHE_REV2 = 0x0013;
            public const ushort CAPSTYPE_VIRTUALCHANNEL = 0x0014;
            public const ushort CAPSTYPE_MULTIFRAGMENTUPDATE = 0x001A;
            public const ushort CAPSTYPE_LARGE_POINTER = 0x001B;
            public const ushort CAPSTYPE_SURFACE_COMMANDS = 0x001C;
            public const ushort CAPSTYPE_BITMAP_CODECS = 0x001D;
            public const ushort CAPSTYPE_FRAME_ACKNOWLEDGE = 0x001E;
        }

        private readonly ushort type;
        private readonly byte[] data;

        public CapabilitySet(ushort type, byte[] data)
        {
            this.type = type;
            this.data = data ?? new byte[0];
        }

        public ushort Type()
        {
            return type;
        }

        /// <summary>
        /// The body of the set, after capabilitySetType and lengthCapability.
        /// </summary>
        public byte[] Data()
        {
            return data;
        }

        public void Serialize(MemoryStream ms)
        {
            LittleEndian.WriteUInt16(type, ms);
            LittleEndian.WriteUInt16((ushort)(data.Length + 4), ms);
            ms.Write(data, 0, data.Length);
        }
    }
}
