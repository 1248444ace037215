using System;

namespace ValreTro.Net.Rtcp
{
    /// <summary>
    /// An RTCP receiver report (RFC 3550 6.4.2) with one report block about one media source.
    /// </summary>
    public class RtcpReceiverReport
    {
        public const int ReceiverReportPacketType = 201;

        /// <summary>
        /// Header, reporter SSRC and one report block.
        /// </summary>
        public const int ReceiverReportLength = 32;

        /// <summary>
        /// SSRC this program reports under, the same for all its reports.
        /// </summary>
        static readonly uint reporterSsrc = (uint)new Random().Next(1, int.MaxValue);

        /// <summary>
        /// Fraction of the source's packets lost since the previous report, in 1/256.
        /// </summary>
        public byte fractionLost;

        /// <summary>
        /// The report about the source ssrc, whose highest sequence number received (with the
        /// count of wraps in the upper 16 bits) is extendedHighestSequenceNumber. The cumulative
        /// loss, jitter and sender report times are not tracked and are sent as zero.
        /// </summary>
        public byte[] GetReport(uint ssrc, uint extendedHighestSequenceNumber)
        {
            byte[] report = new byte[ReceiverReportLength];
            report[0] = 0x81; // version 2, no padding, one report block
            report[1] = ReceiverReportPacketType;
            RtcpPacket.WriteUInt16(report, 2, ReceiverReportLength / 4 - 1);
            RtcpPacket.WriteUInt32(report, 4, reporterSsrc);
            RtcpPacket.WriteUInt32(report, 8, ssrc);
            report[12] = fractionLost;
            RtcpPacket.WriteUInt32(report, 16, extendedHighestSequenceNumber);
            return report;
        }

        /// <summary>
        /// Reads the first report block of a receiver report starting at offset; null when the
        /// bytes there are not a receiver report with a block.
        /// </summary>
        public static RtcpReceiverReport Parse(byte[] data, int offset, int length)
        {
            if (length < ReceiverReportLength || (data[offset] >> 6) != 2 || data[offset + 1] != ReceiverReportPacketType ||
                (data[offset] & 0x1f) == 0)
            {
                return null;
            }

            return new RtcpReceiverReport { fractionLost = data[offset + 12] };
        }
    }
}
