/*
 * A packet held as a fixed 512-byte buffer. The first eight bytes are header fields, read and
 * written through properties, and the bytes after the header are read and written as little-endian
 * 16-bit words through the indexer. Subclasses change where the words start by overriding
 * HEADERBYTES, and they name individual words through properties built on the indexer.
 */
using System;
using System.Text;
using Calrevel.Runtime.Serialization;

namespace Calrevel.IO.Packets
{
    [Serializable]
    public class Packet
    {
        public const int HeaderByteCount = 8; // n-bytes reserved in header

        [RegularXmlSerializable(false)]
        public byte FrameID { get { return Raw[0]; } set { Raw[0] = value; } }
        [RegularXmlSerializable(false)]
        public byte PortID { get { return Raw[1]; } set { Raw[1] = value; } }
        [RegularXmlSerializable(false)]
        public PacketType Type { get { return (PacketType)Raw[2]; } set { Raw[2] = (byte)value; } }
        [RegularXmlSerializable(false)]
        public byte RawType { get { return Raw[2]; } set { Raw[2] = value; } }
        /// <summary>
        /// Only the byte value 1 reads as true. Any other value, including 2, reads as false.
        /// </summary>
        [RegularXmlSerializable(false)]
        public bool Write { get { return (1 == Raw[3]); } set { Raw[3] = (byte)(value ? 1 : 0); } }
        [RegularXmlSerializable(false)]
        public byte Size { get { return Raw[4]; } set { Raw[4] = value; } }
        [RegularXmlSerializable(false)]
        public byte Value1 { get { return Raw[5]; } set { Raw[5] = value; } }
        [RegularXmlSerializable(false)]
        public byte Key0 { get { return Raw[6]; } set { Raw[6] = value; } }
        [RegularXmlSerializable(false)]
        public byte Key1 { get { return Raw[7]; } set { Raw[7] = value; } }

        /// <summary>
        /// All properties and the indexer work on this one array, so a subclass property and a
        /// header property share the same storage.
        /// </summary>
        [RegularXmlSerializable(false)]
        public byte[] Raw = new byte[512];
        public virtual int HEADERBYTES { get { return HeaderByteCount; } }
        /// <summary>
        /// DataBytes and DataWords are fixed values, not computed from Raw.Length or HEADERBYTES.
        /// </summary>
        public virtual int DataBytes { get { return 502; } }
        public virtual int DataWords { get { return 251; } }

        /// <summary>
        /// Word i occupies bytes HEADERBYTES + 2i (low) and HEADERBYTES + 2i + 1 (high). For
        /// example, word 0 is Raw[8] | Raw[9] &lt;&lt; 8. An index whose bytes fall past byte 511
        /// throws IndexOutOfRangeException.
        /// </summary>
        [RegularXmlSerializable(false)]
        public virtual ushort this[int index]
        {
            get { return (ushort)(Raw[index * 2 + HEADERBYTES] | (Raw[index * 2 + HEADERBYTES + 1] << 8)); }
            set
            {
                Raw[index * 2 + HEADERBYTES] = (byte)(value & 0x00FF);
                Raw[index * 2 + HEADERBYTES + 1] = (byte)(value >> 8);
            }
        }

        public Packet(PacketType type)
        {
            Type = type;
        }

        /// <summary>
        /// Writes all 512 bytes, including unused ones, as two-digit uppercase hex, one byte per
        /// CRLF-terminated line.
        /// </summary>
        public string WriteRawBytesToHexString()
        {
            var stringBuilder = new StringBuilder();

            foreach (byte raw in Raw)
            {
                stringBuilder.AppendFormat("{0:X2}\r\n", raw);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Lists DataWords words, each prefixed with its zero-padded index. For example, word 7
        /// holding 4660 prints as "007: 4660".
        /// </summary>
        public string WriteDataWordsToDecimalString()
        {
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < DataWords; ++i)
            {
                stringBuilder.AppendFormat("{0:D3}: {1}\r\n", i, this[i]);
            }

            return stringBuilder.ToString();
        }
    }
}
