using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// Reads and writes the little-endian integers of the RDP PDUs (security headers, share headers,
    /// capability sets). Reads wait for every byte, so a NetworkStream that delivers a PDU in pieces
    /// reads the same as a MemoryStream; the end of the stream throws EndOfStreamException.
    /// </summary>
    public static class LittleEndian
    {
        public static ushort ReadUInt16(Stream s)
        {
            byte[] b = new byte[2];
            Read(b, s);
            return (ushort)(b[0] | (b[1] << 8));
        }

        public static uint ReadUInt32(Stream s)
        {
            byte[] b = new byte[4];
            Read(b, s);
            return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        }

        public static void WriteUInt16(ushort value, Stream s)
        {
            s.WriteByte((byte)value);
            s.WriteByte((byte)(value >> 8));
        }

        public static void WriteUInt32(uint value, Stream s)
        {
            s.WriteByte((byte)value);
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)(value >> 16));
            s.WriteByte((byte)(value >> 24));
        }

        /// <summary>
        /// Fills the whole buffer from the stream.
        /// </summary>
        public static void Read(byte[] buffer, Stream s)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = s.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                total += read;
            }
        }
    }
}
