using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;
using Calrevel.Messaging;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.Inputs.RemoteMeeting;
using Calrevel.Quateza.Meeting.ViewingInfo;
using FENVAVEL.Inputs;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common.Meetings;
using ValreTro.Common;
using ValreTro.Encode;
using ValreTro.Net;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.CryptoContext.Ipp;
using ValreTro.Net.Decode;
using ValreTro.Net.Encode;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using ValreTro.Roles.Encoder;
using Tests.ValreTro;
using Xunit;

namespace Tests.Quateza
{
    /// <summary>
    /// A guest viewing the presenter: the remote meeting input the server makes from the viewing
    /// info, against the presenter's encoder role (its RTSP encode server and 034's AVResource)
    /// streaming with ARC4. The encoder stand-in gives no frames, so the test hands the resource's
    /// packetizer the access units an encoder would.
    /// </summary>
    public class RemoteMeetingInputTests
    {
        private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)(i * 17)).ToArray();

        private static RtpOptions Options()
        {
            var contextFinder = new ContextFinder(new IContextFactory[] { new Arc4ContextFactory(), new AESCM128HMACSHA80CryptoContextCLIFactory() });
            return new RtpOptions(new RtpEncryptionOptions(true, contextFinder) { MasterKey = Key });
        }

        private static byte[] AccessUnit(byte type, int length, int seed)
        {
            var nal = new[] { type }.Concat(Enumerable.Range(seed, length - 1).Select(i => (byte)(i % 251 + 1)));
            return new byte[] { 0, 0, 0, 1 }.Concat(nal).ToArray();
        }

        /// <summary>
        /// Starts the presenter's encoder role serving its output B on rtspPort, then runs test with
        /// the server's remote meeting input provider (whose inputs' frames go to the collection),
        /// the viewing info of that output and the resource's packetizer.
        /// </summary>
        private static void WithPresenter(Action<EncoderRoleManager, RemoteMeetingInputProvider, RabbitViewingAndPresentingInfo, H264RtpPacketizer, BlockingCollection<H264Frame>> test)
        {
            int rtspPort = Server.FreePort();
            var presenter = new EncoderRoleManager(Options());
            Assert.True(presenter.Startup(null));
            var source = EncoderTests.Made<UbiVideoSource>();
            source.ID = 1; source.HActive = 1280; source.VActive = 720;
            var output = EncoderTests.Made<RtspStreamSource>();
            output.ID = 1; output.HActive = 1280; output.VActive = 720; output.Port = rtspPort;
            var resource = presenter.BeginTranscodeOperationSync(new BeginTranscodeOperationEventArgs(source, output,
                new SrtpEncodingSettings { RtspPort = rtspPort, VideoWidth = 1280, VideoHeight = 720, MasterKey = Key }, UbiPixelFormat.RGBA));
            presenter.SetRtspUserPass("root", "presenter-stream");
            var packetizer = (H264RtpPacketizer)typeof(AVResource).GetField("h264RtpPacketizer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(resource);
            // parameter sets for the SDP
            packetizer.PacketizeData(AccessUnit(0x67, 10, 0).Concat(AccessUnit(0x68, 4, 0)).ToArray(), 0, 0);

            int rtpPort = Server.FreePort();
            using (var env = new Server())
            {
                var provider = new RemoteMeetingInputProvider(env.MakeConfigManager(), Options());
                var frames = new BlockingCollection<H264Frame>();
                provider.InputAdded += (s, input) => ((IH264Input)input).MediaEvent += e => frames.Add((H264Frame)e.mediaData);
                var viewingInfo = new RabbitViewingAndPresentingInfo
                {
                    ConnectionInfo = new ConnectionInfo("127.0.0.1", 5671, true),
                    // the presenter's output B, served as its source 1
                    PrimaryDisplay = PrimaryDisplay.B,
                    // RTCP on the port after RTP's, as the presenter's SETUP reply gives it
                    NetworkSettings = new NATInfo { RtspPort = rtspPort, RtpPortB = rtpPort, RtcpPortB = rtpPort + 1 },
                    RtspUsername = "root",
                    RtspPassword = "presenter-stream"
                };
                try
                {
                    test(presenter, provider, viewingInfo, packetizer, frames);
                }
                finally
                {
                    provider.Shutdown();
                    presenter.Shutdown();
                }
            }
        }

        /// <summary>
        /// Sends the access units, one packet lost on the way before the one at lostBefore, and
        /// checks that all but the last come whole (a frame is handed on once the next one starts).
        /// </summary>
        private static H264Frame[] Play(H264RtpPacketizer packetizer, BlockingCollection<H264Frame> frames, byte[][] sent, int lostBefore = -1)
        {
            var rtp = typeof(RtpPacketizer).GetProperty("Packet", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(packetizer);
            for (int i = 0; i < sent.Length; i++)
            {
                if (i == lostBefore)
                    typeof(RtpPacket).GetMethod("SetNextSequenceNumber", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rtp, null);
                packetizer.PacketizeData(sent[i], (uint)(3000 * (i + 1)), 0);
            }
            var received = new H264Frame[sent.Length - 1];
            for (int i = 0; i < received.Length; i++)
            {
                Assert.True(frames.TryTake(out received[i], TimeSpan.FromSeconds(10)), "no frame came");
                Assert.Equal(sent[i], received[i].Media);
            }
            return received;
        }

        [Fact]
        public void AViewerInputPlaysThePresentersEncryptedStreamAndReportsItsLossAndAWrongPasswordIsRejected()
        {
            WithPresenter((presenter, provider, viewingInfo, packetizer, frames) =>
            {
                viewingInfo.RtspPassword = "wrong";
                Assert.Equal(ViewingStatus.Rejected, provider.View(viewingInfo));
                Assert.Empty(provider.GetCurrentInputs());

                viewingInfo.RtspPassword = "presenter-stream";
                Assert.Equal(ViewingStatus.Accepted, provider.View(viewingInfo));
                Assert.Single(provider.GetCurrentInputs());

                // on one machine the presenter's RTCP port is the viewer's (both bound to any
                // address); bound to the loopback address, the presenter's end gets what comes there.
                var reports = new BlockingCollection<RtcpReceiverReport>();
                var presenterRtcp = new RtcpClient(new DefaultProtocolCommunicationFactory().UDP);
                presenterRtcp.RtcpReceiverReportReceivedEvent += (s, e) => reports.Add(e.Packet);
                presenterRtcp.Startup(IPAddress.Loopback, viewingInfo.NetworkSettings.RtcpPortB);
                try
                {
                    var received = Play(packetizer, frames, new[] { AccessUnit(0x65, 3000, 1), AccessUnit(0x41, 500, 2), AccessUnit(0x41, 20, 3) }, 1);

                    // the second frame came after a lost packet: one of its two
                    Assert.Equal(1, received[1].numPacketsLost);
                    Assert.True(received[1].averagePacketLossFraction > 0);
                    // a receiver report per frame, the second's with the half lost
                    RtcpReceiverReport report = null;
                    for (int i = 0; i < 2; i++)
                        Assert.True(reports.TryTake(out report, TimeSpan.FromSeconds(10)), "no receiver report came");
                    Assert.Equal(128, report.fractionLost);
                }
                finally
                {
                    presenterRtcp.Shutdown();
                }
            });
        }

        [Fact]
        public void AViewersTrackStartedAgainPlaysTheStreamItIsAskedFor()
        {
            WithPresenter((presenter, provider, viewingInfo, packetizer, frames) =>
            {
                Assert.Equal(ViewingStatus.Accepted, provider.View(viewingInfo));
                var input = provider.GetCurrentInputs().Single();
                var info = (RemoteMeetingInfo)typeof(RemoteMeetingInput).GetField("_remoteMeetingInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(input);
                var video = (RtpMediaDepacketizer)typeof(RemoteMeetingInput).GetField("_video", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(input);

                // output B again keeps playing; output A, which this presenter does not serve, is
                // asked for anew and refused
                Assert.Equal(200, video.Startup(info.CreateNetworkStreamInfo("1?U=1", true)));
                Play(packetizer, frames, new[] { AccessUnit(0x65, 3000, 1), AccessUnit(0x41, 20, 2) });
                Assert.Equal(400, video.Startup(info.CreateNetworkStreamInfo("0?U=1", true)));
            });
        }

        [Fact]
        public void AViewersStreamGoesOnPastTheSessionTimeout()
        {
            WithPresenter((presenter, provider, viewingInfo, packetizer, frames) =>
            {
                // the viewer keeps its session alive every 10 s
                var rtspServer = (RtspServer)typeof(EncoderRoleManager).GetField("rtspEncodeServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(presenter);
                rtspServer.SessionTimeout = 12;
                Assert.Equal(ViewingStatus.Accepted, provider.View(viewingInfo));

                Thread.Sleep(TimeSpan.FromSeconds(14));
                Play(packetizer, frames, new[] { AccessUnit(0x65, 3000, 1), AccessUnit(0x41, 20, 2) });
            });
        }
    }
}
