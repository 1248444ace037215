/*
 * Holds one chunk of raw h.264 bytes with its millisecond timestamp, raised many times per second
 * through MirroringData.
 */
using System;
namespace FENVAVEL.Inputs.Airplay
{
    public class MirrorData
    {
        public byte[] Data { get; private set; }

        public UInt64 TimestampMs { get; private set; }

        public MirrorData(byte[] data, UInt64 timestampMs)
        {
            Data = data;
            TimestampMs = timestampMs;
        }

        public override string ToString()
        {
            // Prints the size, not the bytes, so Data must not be null.
            return String.Format("Mirror Data, Size: {0}, Timestamp: {1}", Data.Length, TimestampMs);
        }
    }
}
