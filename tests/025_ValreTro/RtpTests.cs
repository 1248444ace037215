using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;
using ValreTro.Net;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.CryptoContext.Ipp;
using ValreTro.Net.Decode;
using ValreTro.Net.Encode;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using ValreTro.Net.SRtcp;
using ValreTro.Net.SRtp;
using ValreTro.Roles.Encoder;
using Xunit;

namespace Tests.ValreTro
{
    public class RtpTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private static readonly byte[] Sps = { 0x67, 0x42, 0x00, 0x1f, 0x95, 0xa8, 0x14, 0x01, 0x6e, 0x40 };
        private static readonly byte[] Pps = { 0x68, 0xce, 0x3c, 0x80 };

        private static IPEndPoint FreeUdpEndpoint()
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return (IPEndPoint)s.LocalEndPoint;
            }
        }

        private static RtpOptions Options()
        {
            return new RtpOptions(new RtpEncryptionOptions(false, new ContextFinder()));
        }

        /// <summary>
        /// A NAL unit of the given type and length (header byte included), no zero bytes.
        /// </summary>
        private static byte[] Nal(byte header, int length)
        {
            return new[] { header }.Concat(Enumerable.Range(0, length - 1).Select(i => (byte)(i % 251 + 1))).ToArray();
        }

        private static byte[] AccessUnit(IEnumerable<byte[]> nals)
        {
            return nals.SelectMany(n => new byte[] { 0, 0, 0, 1 }.Concat(n)).ToArray();
        }

        private static H264RtpPacketizer Packetizer(IContext context, CryptoPolicy policy)
        {
            var packetizer = new H264RtpPacketizer(Options(), new SRtpPacketizer(context, policy), new SRtcpPacketizer(context, policy));
            packetizer.StartUp();
            return packetizer;
        }

        // A receiver base with the loss count open to the test.
        private class LossCountingReceiver : RtpDepacketizerBase
        {
            public LossCountingReceiver() : base("user", "password", Options()) { }

            public int MissingIn(List<RtpPacketEventArgs> frame)
            {
                GetMissingPacketStats(frame, out int missing, out _, out _);
                return missing;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void H264AccessUnitGoesThroughThePacketizerAndRtpClientWhole(bool srtp)
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)(i * 13)).ToArray();
            byte[] salt = Enumerable.Range(1, 14).Select(i => (byte)(i * 3)).ToArray();
            Func<IContext> context = () => srtp ? new AESCM128HMACSHA80ContextCLI(null, key, salt, 0, 0, 48) : (IContext)new NullContext();
            var policy = srtp ? new CryptoPolicy().SetAuthenticate().SetSRTPCrypt().SetSRTCPCrypt() : new CryptoPolicy();

            // SPS, PPS and an IDR slice three packets long (FU-A)
            byte[] idr = Nal(0x65, 3000);
            byte[] au = AccessUnit(new[] { Sps, Pps, idr });

            var udp = new DefaultProtocolCommunicationFactory().UDP;
            var rtpEndpoint = FreeUdpEndpoint();
            var received = new BlockingCollection<RtpPacket>();
            var client = new RtpClient(RtpPacketType.H264Video, null, udp, new SRtpDepacketizer(context(), policy));
            client.RtpReceivedEvent += (s, e) => received.Add(e.Packet);
            client.Startup(IPAddress.Loopback, rtpEndpoint.Port);

            var streamer = new AVStreamer(null);
            streamer.Startup();
            streamer.AddRtpUnicastSender("s", rtpEndpoint, LowerTransport.UDP);
            streamer.AddRtcpUnicastSender("s", FreeUdpEndpoint(), LowerTransport.UDP);
            Assert.True(streamer.StartUnicastSender("s"));

            var packetizer = Packetizer(context(), policy);
            var sent = new List<byte[]>();
            packetizer.RtpPacketCreatedEvent += (s, p, i) => { sent.Add(p.OutputBuffer.Take(p.BufferLength).ToArray()); streamer.SendRtp(p, i); };
            try
            {
                packetizer.PacketizeData(au, 90000, 0);
                Assert.Equal(5, sent.Count);

                var packets = new List<RtpPacket>();
                for (int i = 0; i < sent.Count; i++)
                {
                    Assert.True(received.TryTake(out var packet, Wait));
                    packets.Add(packet);
                }
                packets = packets.OrderBy(p => p.SequenceNo).ToList();
                Assert.Equal(Enumerable.Range(1, 5), packets.Select(p => (int)p.SequenceNo));
                Assert.All(packets, p => Assert.Equal(90000u, p.TimeStamp));
                Assert.Equal(new[] { false, false, false, false, true }, packets.Select(p => p.Marker));
                Assert.Equal(au, packets.SelectMany(p => p.OutputBuffer).ToArray());
                Assert.Equal(Convert.ToBase64String(Sps) + "," + Convert.ToBase64String(Pps), packetizer.SpsPps);

                if (srtp)
                {
                    // encrypted on the wire, and a changed byte fails the tag
                    Assert.DoesNotContain(sent, p => p.Skip(12).Take(Pps.Length).SequenceEqual(Pps));
                    byte[] changed = (byte[])sent[1].Clone();
                    changed[13] ^= 1;
                    int length = changed.Length;
                    Assert.False(new SRtpDepacketizer(context(), policy).Depacketize(changed, ref length));
                    Assert.Equal(0, length);
                }
            }
            finally
            {
                client.Shutdown();
                streamer.Shutdown();
            }
        }

        [Fact]
        public void LostPacketIsCountedAlsoWhereSequenceNumbersPass32767()
        {
            var packetizer = Packetizer(new NullContext(), new CryptoPolicy());
            var frame = new List<RtpPacketEventArgs>();
            packetizer.RtpPacketCreatedEvent += (s, p, i) => frame.Add(new RtpPacketEventArgs
            {
                Packet = RtpPacketFactory.CreateRtpPacket(RtpPacketType.H264Video, p.OutputBuffer, p.BufferLength, null)
            });
            var receiver = new LossCountingReceiver();

            // 32767 one-packet slices end on sequence number 32767
            packetizer.PacketizeData(AccessUnit(Enumerable.Repeat(Nal(0x41, 2), 32767)), 3000, 0);
            Assert.Equal(32767, frame.Last().Packet.SequenceNo);
            Assert.Equal(0, receiver.MissingIn(frame));

            // the next frame (32768..32770) loses its middle packet
            frame.Clear();
            packetizer.PacketizeData(AccessUnit(new[] { Nal(0x65, 3000) }), 6000, 0);
            Assert.Equal(3, frame.Count);
            frame.RemoveAt(1);
            Assert.Equal(1, receiver.MissingIn(frame));

            frame.Clear();
            packetizer.PacketizeData(AccessUnit(new[] { Nal(0x41, 100) }), 9000, 0);
            Assert.Equal(0, receiver.MissingIn(frame));
        }

        [Fact]
        public void RtcpClientReadsTheSenderReportAndAReceiverReportsFractionLost()
        {
            var udp = new DefaultProtocolCommunicationFactory().UDP;
            var rtcpEndpoint = FreeUdpEndpoint();
            var senderReports = new BlockingCollection<RtcpPacket>();
            var receiverReports = new BlockingCollection<RtcpReceiverReport>();
            var rtcp = new RtcpClient(udp);
            rtcp.RtcpReceivedEvent += (s, e) => senderReports.Add(e.Packet);
            rtcp.RtcpReceiverReportReceivedEvent += (s, e) => receiverReports.Add(e.Packet);
            rtcp.Startup(IPAddress.Loopback, rtcpEndpoint.Port);

            var sender = udp.CreateNetworkSender();
            Assert.True(sender.Open(rtcpEndpoint));
            try
            {
                // the first frame brings a sender report with the frame's timestamp and counts
                var packetizer = Packetizer(new NullContext(), new CryptoPolicy());
                int packets = 0;
                packetizer.RtpPacketCreatedEvent += (s, p, i) => packets++;
                packetizer.RtcpPacketCreatedEvent += (s, p) => sender.Send(p.OutputBuffer.Take(p.BufferLength).ToArray(), n => { });
                DateTime before = DateTime.UtcNow;
                packetizer.PacketizeData(AccessUnit(new[] { Sps, Pps, Nal(0x65, 2000) }), 123456, 0);

                Assert.True(senderReports.TryTake(out var senderReport, Wait));
                Assert.Equal(123456u, senderReport.RtpTimestamp);
                Assert.Equal((uint)packets, senderReport.PacketCount);
                // payload octets: the IDR's header byte is sent as two FU-A headers of two bytes
                Assert.Equal((uint)(Sps.Length + Pps.Length + 1999 + 2 * 2), senderReport.OctetCount);
                Assert.InRange(senderReport.UtcNTPTimestamp, before.AddSeconds(-1), DateTime.UtcNow.AddSeconds(1));

                // 30% lost is 76/256
                var report = new RtcpReceiverReport { fractionLost = (byte)(0.3 * 256) };
                sender.Send(report.GetReport(0x1234, 70000), n => { });
                Assert.True(receiverReports.TryTake(out var receiverReport, Wait));
                Assert.Equal(76, receiverReport.fractionLost);
            }
            finally
            {
                sender.Close();
                rtcp.Shutdown();
            }
        }

        [Fact]
        public void AacFrameLargerThanAPacketComesBackFromTheSdpTheSenderDescribes()
        {
            // the sender's own media description picks the receiving packet type and AU header sizes
            var parameters = new RtpPacketMediaFormatParametersAACHbrAudio(5000);
            var policy = new CryptoPolicy();
            var packetizer = new AudioRtpPacketizer(Options(), parameters, new SRtpPacketizer(new NullContext(), policy), new SRtcpPacketizer(new NullContext(), policy));
            packetizer.StartUp();
            RtpPacketType type = RtpPacketFactory.GetPacketType(parameters.MediaDescription);
            Assert.Equal(RtpPacketType.AAC_HBR, type);
            var receiving = RtpPacketFactory.GetPacketMediaFormatParameters(parameters.MediaDescription);

            var packets = new List<RtpPacket>();
            packetizer.RtpPacketCreatedEvent += (s, p, i) => packets.Add(RtpPacketFactory.CreateRtpPacket(type, p.OutputBuffer, p.BufferLength, receiving));
            byte[] frame = Enumerable.Range(0, 2000).Select(i => (byte)(i * 7)).ToArray();
            packetizer.PacketizeData(frame, new CalcNTPTimeStamp.VallaraTimeSpan { seconds = 10 });

            Assert.Equal(2, packets.Count);
            Assert.All(packets, p => Assert.Equal(480000u, p.TimeStamp)); // 10 s at 48 kHz
            Assert.Equal(frame, packets.SelectMany(p => p.OutputBuffer).ToArray());
        }

        [Fact]
        public void AnAacPacketOfTwoAccessUnitsGivesBoth()
        {
            var receiving = RtpPacketFactory.GetPacketMediaFormatParameters(new RtpPacketMediaFormatParametersAACHbrAudio(5000).MediaDescription);
            // RTP header, 32 bits of AU headers (sizes 3 and 2, shifted past the 3-bit index), the units
            byte[] packet = { 0x80, 0xE1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 32, 0, 3 << 3, 0, 2 << 3, 11, 12, 13, 21, 22 };
            var received = RtpPacketFactory.CreateRtpPacket(RtpPacketType.AAC_HBR, packet, packet.Length, receiving);
            Assert.Equal(new byte[] { 11, 12, 13, 21, 22 }, received.OutputBuffer);
        }
    }
}
