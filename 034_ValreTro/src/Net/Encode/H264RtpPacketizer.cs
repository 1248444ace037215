using System;
using System.Collections.Generic;
using ValreTro.Net.Rtp;
using ValreTro.Net.SRtcp;
using ValreTro.Net.SRtp;

namespace ValreTro.Net.Encode
{
    /// <summary>
    /// Packetizes encoded H.264 frames (Annex B byte stream) into RTP (RFC 6184, payload type
    /// 96, 90 kHz): each NAL unit in a single NAL unit packet, or in FU-A fragments when it is
    /// larger than a packet; the marker bit ends each frame. The latest SPS and PPS are kept for
    /// the SDP "sprop-parameter-sets".
    /// </summary>
    public class H264RtpPacketizer : RtpPacketizer
    {
        private const int NalTypeSps = 7;
        private const int NalTypePps = 8;

        private byte[] _sps;
        private byte[] _pps;

        public H264RtpPacketizer(RtpOptions rtpOptions, SRtpPacketizer srtpPacketizer, SRtcpPacketizer srtcpPacketizer)
            : base(rtpOptions, "VideoSender", srtpPacketizer, srtcpPacketizer)
        {
            SpsPps = string.Empty;
        }

        protected override RtpPacketType PacketType
        {
            get { return RtpPacketType.H264Video; }
        }

        protected override int PayloadType
        {
            get { return 96; }
        }

        /// <summary>
        /// How long before packetizing a frame was captured, in seconds; the sender reports date
        /// the frame's RTP timestamp back by it.
        /// </summary>
        public double OffsetInSeconds { get; set; }

        /// <summary>
        /// "base64(SPS),base64(PPS)" of the latest parameter sets sent; empty before both have
        /// been seen.
        /// </summary>
        public string SpsPps { get; private set; }

        /// <summary>
        /// Sends one encoded frame with the 90 kHz RTP timestamp timestamp; index is the encoder
        /// output it came from and goes with each packet. Null or empty data is skipped.
        /// </summary>
        public void PacketizeData(byte[] data, uint timestamp, int index)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            lock (Locker)
            {
                var packet = (RtpPacketH264Video)Packet;
                if (packet == null)
                {
                    return;
                }

                StreamSaver.Save(data);

                List<byte[]> nalUnits = SplitNalUnits(data);
                packet.TimeStamp = timestamp;
                for (int i = 0; i < nalUnits.Count; i++)
                {
                    byte[] nal = nalUnits[i];
                    KeepParameterSet(nal);

                    int nalOffset = 0;
                    while (nalOffset < nal.Length)
                    {
                        nalOffset += packet.CreateVideoPacket(nal, nalOffset, i == nalUnits.Count - 1, ExtraAuthBytes);
                        SendPacket(index);
                    }
                }

                SendSenderReportIfDue(timestamp, DateTime.UtcNow.AddSeconds(-OffsetInSeconds));
            }
        }

        private void KeepParameterSet(byte[] nal)
        {
            int nalType = nal[0] & 0x1f;
            if (nalType == NalTypeSps)
            {
                _sps = nal;
            }
            else if (nalType == NalTypePps)
            {
                _pps = nal;
            }
            else
            {
                return;
            }

            if (_sps != null && _pps != null)
            {
                SpsPps = Convert.ToBase64String(_sps) + "," + Convert.ToBase64String(_pps);
            }
        }

        /// <summary>
        /// The NAL units of an Annex B byte stream (ITU-T H.264 B.1), each without its start code
        /// (00 00 01, or 00 00 00 01) and trailing zero bytes. Data without any start code is
        /// taken as one NAL unit.
        /// </summary>
        private static List<byte[]> SplitNalUnits(byte[] data)
        {
            var nalUnits = new List<byte[]>();
            int start = -1;
            int i = 0;
            while (i + 2 < data.Length)
            {
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                {
                    if (start >= 0)
                    {
                        AddNalUnit(nalUnits, data, start, i);
                    }
                    i += 3;
                    start = i;
                }
                else
                {
                    i++;
                }
            }

            if (start >= 0)
            {
                AddNalUnit(nalUnits, data, start, data.Length);
            }
            else
            {
                nalUnits.Add(data);
            }
            return nalUnits;
        }

        private static void AddNalUnit(List<byte[]> nalUnits, byte[] data, int start, int end)
        {
            while (end > start && data[end - 1] == 0)
            {
                end--;
            }
            if (end > start)
            {
                byte[] nal = new byte[end - start];
                Buffer.BlockCopy(data, start, nal, 0, nal.Length);
                nalUnits.Add(nal);
            }
        }
    }
}
