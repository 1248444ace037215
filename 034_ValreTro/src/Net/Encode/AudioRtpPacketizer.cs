using System;
using ValreTro.Net.Rtp;
using ValreTro.Net.SRtcp;
using ValreTro.Net.SRtp;

namespace ValreTro.Net.Encode
{
    /// <summary>
    /// Packetizes encoded audio frames into RTP in the format of its media format parameters
    /// (AAC-hbr, MPA or PCMU), with the payload type and clock rate of their media description.
    /// </summary>
    public class AudioRtpPacketizer : RtpPacketizer
    {
        private readonly RtpPacketMediaFormatParameters _rtpPacketMediaFormatParameters;
        private readonly int _payloadType;
        private readonly int _clockRate;

        public AudioRtpPacketizer(RtpOptions rtpOptions, RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters,
                                  SRtpPacketizer srtpPacketizer, SRtcpPacketizer srtcpPacketizer)
            : base(rtpOptions, "AudioSender", srtpPacketizer, srtcpPacketizer)
        {
            _rtpPacketMediaFormatParameters = rtpPacketMediaFormatParameters;
            _payloadType = int.Parse(rtpPacketMediaFormatParameters.MediaDescription.MediaFormatDescription);
            _clockRate = rtpPacketMediaFormatParameters.MediaDescription.MediaClockRate;
        }

        protected override RtpPacketType PacketType
        {
            get { return _rtpPacketMediaFormatParameters.RtpPacketType; }
        }

        protected override int PayloadType
        {
            get { return _payloadType; }
        }

        /// <summary>
        /// Sends one encoded audio frame captured at the NTP time ntpTimespan.
        /// </summary>
        public void PacketizeData(byte[] data, CalcNTPTimeStamp.UbiTimeSpan ntpTimespan)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            lock (Locker)
            {
                RtpPacket packet = Packet;
                if (packet == null)
                {
                    return;
                }

                StreamSaver.Save(data);

                uint timestamp = CalcNTPTimeStamp.RTPTimestamp(ntpTimespan, _clockRate, 0);
                packet.TimeStamp = timestamp;

                int dataOffset = 0;
                while (dataOffset < data.Length)
                {
                    dataOffset += packet.CreateAudioPacket(data, dataOffset, _rtpPacketMediaFormatParameters, ExtraAuthBytes);
                    SendPacket(0);
                }

                SendSenderReportIfDue(timestamp, CalcNTPTimeStamp.NtpEpoch.AddSeconds(ntpTimespan.seconds));
            }
        }
    }
}
