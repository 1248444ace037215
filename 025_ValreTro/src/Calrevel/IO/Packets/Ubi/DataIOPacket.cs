/*
 * A packet type whose data words 0 to 9 are named I/O control fields, with a byte payload starting
 * at word 6. SetData and GetData address the payload by word, and the byte methods copy raw ranges
 * in and out of it.
 */
using System;

namespace Calrevel.IO.Packets.Ubi
{
    [Serializable]
    public class DataIOPacket : Packet
    {
        /// <summary>
        /// The payload starts at word 6, which is Raw byte 2 × 6 + 8 = 20. Words 6 to 9 are also
        /// the NumOfWordsLSB, NV12DestMSB, NV12DestLSB and LineLength properties, so those
        /// properties and payload words 0 to 3 use the same bytes.
        /// </summary>
        protected const int DATASTART = 6;
        public const int MAXDATASIZE = 246;

        public DataIOWriteFlag WriteFlag { get { return (DataIOWriteFlag)this[0]; } set { this[0] = (ushort)value; } }
        public DataIOReadFlag ReadFlag { get { return (DataIOReadFlag)this[1]; } set { this[1] = (ushort)value; } }
        public ushort Location { get { return this[2]; } set { this[2] = value; } }
        public ushort RowAddr { get { return this[3]; } set { this[3] = value; } }
        public ushort StartColAddr { get { return this[4]; } set { this[4] = value; } }
        public ushort NumOfWords { get { return this[5]; } set { this[5] = value; } }
        public ushort NumOfWordsLSB { get { return this[6]; } set { this[6] = value; } }
        public ushort NV12DestMSB { get { return this[7]; } set { this[7] = value; } }
        public ushort NV12DestLSB { get { return this[8]; } set { this[8] = value; } }
        public ushort LineLength { get { return this[9]; } set { this[9] = value; } }

        public DataIOPacket()
            : base(PacketType.ImageIO)
        { }

        public void SetData(int dataIndex, ushort val)
        {
            this[dataIndex + DATASTART] = val;
        }

        public ushort GetData(int dataIndex)
        {
            return this[dataIndex + DATASTART];
        }

        /// <summary>
        /// Returns everything from Raw byte 20 to the end of the buffer, which is 512 − 20 = 492
        /// bytes, whatever the payload size.
        /// </summary>
        public byte[] GetDataBytes()
        {
            int firstIndex = 2 * DATASTART + HEADERBYTES;
            int rawLength = Raw.Length - firstIndex;

            byte[] wordBytes = new byte[rawLength];

            Array.Copy(Raw, firstIndex, wordBytes, 0, rawLength);

            return wordBytes;
        }

        /// <summary>
        /// startIndex counts words and length counts bytes. For example, startIndex 2 begins at Raw
        /// byte 2 × (6 + 2) + 8 = 24. Array.Copy throws if the range runs past the buffer.
        /// </summary>
        public byte[] GetDataBytes(int startIndex, int length)
        {
            int firstIndex = 2 * (DATASTART + startIndex) + HEADERBYTES;

            byte[] wordBytes = new byte[length];

            Array.Copy(Raw, firstIndex, wordBytes, 0, length);

            return wordBytes;
        }

        /// <summary>
        /// Unlike the GetDataBytes overload, startIndex here is the offset into buffer. The copy
        /// always lands at Raw byte 20.
        /// </summary>
        public void SetDataBytes(byte[] buffer, int startIndex, int length)
        {
            int firstIndex = 2 * DATASTART + HEADERBYTES;

            Array.Copy(buffer, startIndex, Raw, firstIndex, length);
        }
    }
}
