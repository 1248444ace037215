/*
 * Holds raw mirror bytes with their millisecond timestamp, which the parser copies into
 * MirrorData; ToString shows the size and timestamp but not the bytes.
 */
using System;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class RawMirrorData
    {
        public byte[] RawData { get; private set; }

        public ulong TimestampMs { get; private set; }

        public RawMirrorData(byte[] rawData, ulong timestampMs)
        {
            RawData = rawData;
            TimestampMs = timestampMs;
        }

        public override string ToString()
        {
            return String.Format("Raw Mirror Data, Size: {0}, Timestamp: {1}", RawData.Length, TimestampMs);
        }
    }
}
