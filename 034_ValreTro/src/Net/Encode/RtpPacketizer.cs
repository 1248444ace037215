using System;
using System.Diagnostics;
using FENVAVEL.Logging;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using ValreTro.Net.Sdp;
using ValreTro.Net.SRtcp;
using ValreTro.Net.SRtp;

namespace ValreTro.Net.Encode
{
    /// <summary>
    /// What the H.264 and audio packetizers share: one RTP stream (SSRC, sequence numbers in the
    /// packet object), SRTP and SRTCP protection, RTCP sender reports at most every 5 seconds,
    /// and the SDP and RTSP transport descriptions.
    /// </summary>
    public abstract class RtpPacketizer
    {
        private const int SenderReportIntervalMilliseconds = 5000;

        private static readonly Random SsrcRandom = new Random();

        protected readonly TraceQueue Log;

        protected readonly StreamSaver StreamSaver;

        protected readonly object Locker = new object();

        private readonly SRtpPacketizer _srtpPacketizer;
        private readonly SRtcpPacketizer _srtcpPacketizer;
        private readonly Stopwatch _sinceSenderReport = new Stopwatch();

        private uint _ssrc;
        private uint _packetCount;

        public event RtpPacketCreatedEventHandler RtpPacketCreatedEvent;

        public event RtcpPacketCreatedEventHandler RtcpPacketCreatedEvent;

        protected RtpPacketizer(RtpOptions rtpOptions, string name, SRtpPacketizer srtpPacketizer, SRtcpPacketizer srtcpPacketizer)
        {
            Log = new TraceQueue(this);
            StreamSaver = new StreamSaver(rtpOptions, name);
            _srtpPacketizer = srtpPacketizer;
            _srtcpPacketizer = srtcpPacketizer;
        }

        /// <summary>
        /// The packet object that numbers and builds this stream's packets; null until StartUp
        /// and after Shutdown.
        /// </summary>
        protected RtpPacket Packet { get; private set; }

        protected abstract RtpPacketType PacketType { get; }

        protected abstract int PayloadType { get; }

        /// <summary>
        /// Bytes to leave free after each RTP packet for the SRTP authentication tag.
        /// </summary>
        protected int ExtraAuthBytes
        {
            get { return _srtpPacketizer.AuthTagSizeInBytes; }
        }

        /// <summary>
        /// Starts a new stream: new SSRC, sequence numbers from 1, counts from 0.
        /// </summary>
        public void StartUp()
        {
            lock (Locker)
            {
                RtpPacket packet = RtpPacketFactory.CreateRtpPacket(PacketType);
                packet.Version = 2;
                packet.PayloadType = PayloadType;
                lock (SsrcRandom)
                {
                    _ssrc = (uint)SsrcRandom.Next(1, int.MaxValue);
                }
                packet.SSRC = _ssrc;
                _packetCount = 0;
                _sinceSenderReport.Reset();
                Packet = packet;
            }
        }

        /// <summary>
        /// Stops the stream; data given to PacketizeData afterwards is dropped.
        /// </summary>
        public void Shutdown()
        {
            lock (Locker)
            {
                Packet = null;
            }
        }

        public TransportProtocol SdpTransportProtocol()
        {
            return _srtpPacketizer.IsSecure ? TransportProtocol.RTP_SAVP : TransportProtocol.RTP_AVP;
        }

        public SetupTransport SetupTransportProtocol()
        {
            return _srtpPacketizer.IsSecure ? SetupTransport.RTP_SAVP : SetupTransport.RTP_AVP;
        }

        /// <summary>
        /// The SDP "crypto" attribute value for this stream; empty for plain RTP.
        /// </summary>
        public string SdpString()
        {
            return _srtpPacketizer.Sdp();
        }

        /// <summary>
        /// Protects the packet Packet has just built and hands it on.
        /// </summary>
        protected void SendPacket(int index)
        {
            int length = Packet.BufferLength;
            if (!_srtpPacketizer.Packetize(Packet.OutputBuffer, ref length))
            {
                Log.Warn("SRTP protection failed for packet {0}; not sent", Packet.SequenceNo);
                return;
            }
            Packet.BufferLength = length;
            _packetCount++;

            var handler = RtpPacketCreatedEvent;
            if (handler != null)
            {
                handler(this, Packet, index);
            }
        }

        /// <summary>
        /// Sends a sender report pairing rtpTimestamp with the wall clock time ntpTime, on the
        /// first call after StartUp and then at most every 5 seconds.
        /// </summary>
        protected void SendSenderReportIfDue(uint rtpTimestamp, DateTime ntpTime)
        {
            if (_sinceSenderReport.IsRunning && _sinceSenderReport.ElapsedMilliseconds < SenderReportIntervalMilliseconds)
            {
                return;
            }
            _sinceSenderReport.Restart();

            var senderReport = new RtcpPacket
            {
                SSRC = _ssrc,
                UtcNTPTimestamp = ntpTime,
                RtpTimestamp = rtpTimestamp,
                PacketCount = _packetCount,
                OctetCount = (uint)Packet.OctetCount()
            };
            senderReport.CreateSenderReport(_srtcpPacketizer.ExtraBytes);

            int length = senderReport.BufferLength;
            if (!_srtcpPacketizer.Packetize(senderReport.OutputBuffer, ref length))
            {
                Log.Warn("SRTCP protection failed; sender report not sent");
                return;
            }
            senderReport.BufferLength = length;

            var handler = RtcpPacketCreatedEvent;
            if (handler != null)
            {
                handler(this, senderReport);
            }
        }
    }
}
