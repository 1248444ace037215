/*
 * Holds one chunk of audio bytes and its millisecond timestamp, as raised by the AudioData event
 * of IConnection.
 */
using System;
namespace FENVAVEL.Inputs.Airplay
{
    public class AudioData
    {
        public byte[] Data { get; private set; }

        public UInt64 TimestampMs { get; private set; }
        
        public AudioData(byte[] data,UInt64 timestampMs)
        {
            Data = data;
            TimestampMs = timestampMs;
        }

        public override string ToString()
        {
            // Reports the byte count, not the bytes, so Data must not be null here.
            return String.Format("Audio Data, Size: {0}, Timestamp: {1}", Data.Length, TimestampMs);
        }
    }
}
