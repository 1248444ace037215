using System;
using ValreTro.Timestamp.VallaraTimestampLib;

namespace ValreTro.Net
{
    /// <summary>
    /// NTP time (seconds since 1900-01-01 UTC, RFC 5905) and its conversion to and from RTP
    /// timestamps.
    /// </summary>
    public static class CalcNTPTimeStamp
    {
        /// <summary>
        /// 1900-01-01 UTC, the time NTP seconds count from.
        /// </summary>
        public static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A point in time as seconds since the NTP epoch.
        /// </summary>
        public class UbiTimeSpan
        {
            public double seconds;
        }

        /// <summary>
        /// The same time span under the other name the encoder uses.
        /// </summary>
        public class VallaraTimeSpan : UbiTimeSpan
        {
        }

        /// <summary>
        /// The current NTP time from the system clock.
        /// </summary>
        public static VallaraTimeSpan NTPTimespan()
        {
            return new VallaraTimeSpan { seconds = (DateTime.UtcNow - NtpEpoch).TotalSeconds };
        }

        /// <summary>
        /// The current NTP time from a started clock.
        /// </summary>
        public static VallaraTimeSpan NTPTimespan(NTPTimestamp ntpTimestamp)
        {
            return new VallaraTimeSpan { seconds = (ntpTimestamp.UtcNow - NtpEpoch).TotalSeconds };
        }

        /// <summary>
        /// The RTP timestamp of an NTP time on a media clock of clockRate Hz, moved by
        /// offsetInSeconds; the low 32 bits of the tick count since the NTP epoch.
        /// </summary>
        public static uint RTPTimestamp(UbiTimeSpan ntpTimespan, int clockRate, double offsetInSeconds)
        {
            return (uint)(ulong)((ntpTimespan.seconds + offsetInSeconds) * clockRate);
        }

        /// <summary>
        /// The UTC time of the RTP timestamp rtpTimeStamp, from the RTP and NTP timestamps of the
        /// latest RTCP sender report. DateTime.MinValue while no sender report has been received.
        /// </summary>
        public static DateTime NTPTimeStamp(uint rtcpRtpTimeStamp, DateTime rtcpNtpTimeStamp, long rtpTimeStamp, int clockRate)
        {
            if (rtcpNtpTimeStamp == DateTime.MinValue || clockRate <= 0)
            {
                return DateTime.MinValue;
            }

            // the difference of two 32-bit timestamps, correct across a wrap
            int ticks = unchecked((int)((uint)rtpTimeStamp - rtcpRtpTimeStamp));
            return rtcpNtpTimeStamp.AddSeconds((double)ticks / clockRate);
        }
    }
}
