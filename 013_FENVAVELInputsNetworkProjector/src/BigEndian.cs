using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// Reads and writes the big-endian integers of the TPKT and MCS headers, and the variable-length
    /// unsigned encodings of the drawing orders (MS-RDPEGDI 2.2.2.2.1.2.1.2 and 2.2.2.2.1.2.1.4).
    /// </summary>
    public static class BigEndian
    {
        public static ushort ReadUInt16(Stream s)
        {
            byte[] b = new byte[2];
            LittleEndian.Read(b, s);
            return (ushort)((b[0] << 8) | b[1]);
        }

        public static void WriteUInt16(ushort value, Stream s)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)value);
        }

        /// <summary>
        /// Two-byte unsigned encoding: the top bit of the first byte says a second byte follows,
        /// the other 15 bits are the value, high byte first.
        /// </summary>
        public static ushort ReadUInt16Var(Stream s)
        {
            int first = ReadByte(s);
            if ((first & 0x80) == 0)
            {
                return (ushort)first;
            }
            return (ushort)(((first & 0x7F) << 8) | ReadByte(s));
        }

        /// <summary>
        /// Four-byte unsigned encoding: the top two bits of the first byte give how many more bytes
        /// follow (0 to 3), the other 30 bits are the value, high byte first.
        /// </summary>
        public static uint ReadUInt32Var(Stream s)
        {
            int first = ReadByte(s);
            int more = first >> 6;
            uint value = (uint)(first & 0x3F);
            for (int i = 0; i < more; i++)
            {
                value = (value << 8) | (uint)ReadByte(s);
            }
            return value;
        }

        private static int ReadByte(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return b;
        }
    }
}
