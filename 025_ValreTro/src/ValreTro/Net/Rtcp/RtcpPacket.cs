using System;

namespace ValreTro.Net.Rtcp
{
    /// <summary>
    /// An RTCP sender report (RFC 3550 6.4.1): the sender's NTP wall clock time paired with the
    /// RTP timestamp of the same instant, and its packet and octet counts. Built by the sending
    /// side into OutputBuffer, or read from a received packet.
    /// </summary>
    public class RtcpPacket
    {
        public const int SenderReportPacketType = 200;

        /// <summary>
        /// Header, sender SSRC and sender info, no report blocks.
        /// </summary>
        public const int SenderReportLength = 28;

        public byte[] OutputBuffer { get; set; }

        /// <summary>
        /// Bytes of OutputBuffer to send.
        /// </summary>
        public int BufferLength { get; set; }

        public uint SSRC { get; set; }

        public DateTime UtcNTPTimestamp { get; set; }

        public uint RtpTimestamp { get; set; }

        public uint PacketCount { get; set; }

        public uint OctetCount { get; set; }

        /// <summary>
        /// Writes the sender report into a new OutputBuffer, leaving extraBytes free after it
        /// (for the SRTCP index and authentication tag).
        /// </summary>
        public void CreateSenderReport(int extraBytes)
        {
            OutputBuffer = new byte[SenderReportLength + extraBytes];
            BufferLength = SenderReportLength;

            double seconds = (UtcNTPTimestamp - CalcNTPTimeStamp.NtpEpoch).TotalSeconds;
            uint ntpSeconds = (uint)(ulong)Math.Floor(seconds);
            uint ntpFraction = (uint)((seconds - Math.Floor(seconds)) * 4294967296.0);

            OutputBuffer[0] = 0x80; // version 2, no padding, no report blocks
            OutputBuffer[1] = SenderReportPacketType;
            WriteUInt16(OutputBuffer, 2, SenderReportLength / 4 - 1);
            WriteUInt32(OutputBuffer, 4, SSRC);
            WriteUInt32(OutputBuffer, 8, ntpSeconds);
            WriteUInt32(OutputBuffer, 12, ntpFraction);
            WriteUInt32(OutputBuffer, 16, RtpTimestamp);
            WriteUInt32(OutputBuffer, 20, PacketCount);
            WriteUInt32(OutputBuffer, 24, OctetCount);
        }

        /// <summary>
        /// Reads a sender report starting at offset; null when the bytes there are not one.
        /// </summary>
        public static RtcpPacket ParseSenderReport(byte[] data, int offset, int length)
        {
            if (length < SenderReportLength || (data[offset] >> 6) != 2 || data[offset + 1] != SenderReportPacketType)
            {
                return null;
            }

            uint ntpSeconds = ReadUInt32(data, offset + 8);
            uint ntpFraction = ReadUInt32(data, offset + 12);

            return new RtcpPacket
            {
                SSRC = ReadUInt32(data, offset + 4),
                UtcNTPTimestamp = CalcNTPTimeStamp.NtpEpoch.AddSeconds(ntpSeconds + ntpFraction / 4294967296.0),
                RtpTimestamp = ReadUInt32(data, offset + 16),
                PacketCount = ReadUInt32(data, offset + 20),
                OctetCount = ReadUInt32(data, offset + 24)
            };
        }

        internal static void WriteUInt16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        internal static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        internal static uint ReadUInt32(byte[] buffer, int offset)
        {
            return (uint)((buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3]);
        }
    }
}
