/*
 * Wraps a 128-byte block that starts at an offset inside a caller's byte array, so its version
 * byte can be read and written, the block validated, and its checksum recomputed. FromByteArray
 * stores only the array reference and the offset, so Version and UpdateChecksum write straight
 * into the caller's buffer. FromByteArray, or the two-argument constructor, must run before any
 * other member is used.
 */
using System;

namespace Calrevel.Common
{
    [Serializable]
    public class EdidExtendedData
    {
        private int startIndex;
        private Byte[] raw;

        /// <summary>
        /// Serves both as the number of bytes summed for the checksum and as the offset of the
        /// checksum byte, so a block spans 128 bytes from startIndex.
        /// </summary>
        public static int ExtendedDataSize = 127;

        public bool IsValidEdidData
        {
            get
            {
                return isValidEdidXData(raw, startIndex);
            }
        }

        public int Version
        {
            get
            {
                // Debug.Assert checks only in debug builds; in other builds a null raw throws
                // NullReferenceException at the index.
                System.Diagnostics.Debug.Assert(raw !=null);
                return raw[startIndex + 1];
            }

            set
            {
                System.Diagnostics.Debug.Assert(raw != null);
                this.raw[startIndex + 1] = (Byte)value;
            }
        }

        /// <summary>
        /// Leaves raw null, so IsValidEdidData returns false and Version or UpdateChecksum fail
        /// until FromByteArray is called.
        /// </summary>
        public EdidExtendedData()
        {

        }

        public EdidExtendedData(ref Byte[] buffer, int index)
        {
            this.FromByteArray(buffer, index);
        }

        public void FromByteArray(byte[] buffer, int startReadIndex)
        {
            this.raw = buffer;
            this.startIndex = startReadIndex;
        }

        /// <summary>
        /// Call after changing any of the first 127 bytes, such as Version, or isValidEdidXData
        /// will reject the block.
        /// </summary>
        public void UpdateChecksum()
        {
            System.Diagnostics.Debug.Assert(raw != null);
            this.raw[startIndex + EdidExtendedData.ExtendedDataSize] = generateChecksum(this.raw, startIndex);
        }

        protected Boolean isValidEdidXData(Byte[] buffer, int startIndex)
        {
            // Uses >= because the checksum byte at startIndex+127 must exist, one byte further
            // than generateChecksum reads.
            if (buffer == null || (startIndex + EdidExtendedData.ExtendedDataSize) >= buffer.Length)
            {
                return false;
            }

            if (buffer[startIndex] != 0x40)
            {
                return false;
            }

            // does the checksum match?
            Byte actualChecksum = buffer[startIndex + EdidExtendedData.ExtendedDataSize];
            Byte calculatedChecksum = generateChecksum(buffer, startIndex);

            if (actualChecksum != calculatedChecksum)
            {
                return false;
            }

            return true;
        }

        protected byte generateChecksum(Byte[] buffer, int startIndex)
        {
            if (buffer == null || ((startIndex + EdidExtendedData.ExtendedDataSize) > buffer.Length))
            {
                throw new ArgumentException("Buffer either null to too small to generate a checksum");
            }

            Byte runningTotal = 0;
            for (int i = 0, j = EdidExtendedData.ExtendedDataSize; i < j; i++)
            {
                runningTotal = (Byte)(runningTotal + buffer[startIndex + i]);
            }

            // Example: bytes summing to 451 leave runningTotal at 195, so the result is 61 and all
            // 128 bytes then sum to 512, a multiple of 256; a running total of 0 gives 256, which
            // the cast turns into 0.
            return (Byte)(256 - runningTotal);
        }

    }
}
