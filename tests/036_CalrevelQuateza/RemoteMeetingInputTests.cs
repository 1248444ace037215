using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Calrevel.Messaging;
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
using ValreTro.Net.Encode;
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

        [Fact]
        public void AViewerInputPlaysThePresentersEncryptedStreamAndAWrongPasswordIsRejected()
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

            using (var env = new Server())
            {
                var provider = new RemoteMeetingInputProvider(env.MakeConfigManager(), Options());
                var frames = new BlockingCollection<byte[]>();
                provider.InputAdded += (s, input) => ((IH264Input)input).MediaEvent += e => frames.Add(e.mediaData.Media);
                var viewingInfo = new RabbitViewingAndPresentingInfo
                {
                    ConnectionInfo = new ConnectionInfo("127.0.0.1", 5671, true),
                    // the presenter's output B, served as its source 1
                    PrimaryDisplay = PrimaryDisplay.B,
                    NetworkSettings = new NATInfo { RtspPort = rtspPort, RtpPortB = Server.FreePort(), RtcpPortB = Server.FreePort() },
                    RtspUsername = "root",
                    RtspPassword = "wrong"
                };
                try
                {
                    Assert.Equal(ViewingStatus.Rejected, provider.View(viewingInfo));
                    Assert.Empty(provider.GetCurrentInputs());

                    viewingInfo.RtspPassword = "presenter-stream";
                    Assert.Equal(ViewingStatus.Accepted, provider.View(viewingInfo));
                    Assert.Single(provider.GetCurrentInputs());

                    // a frame is handed on once the next one starts
                    var sent = new[] { AccessUnit(0x65, 3000, 1), AccessUnit(0x41, 500, 2), AccessUnit(0x41, 20, 3) };
                    for (int i = 0; i < sent.Length; i++)
                        packetizer.PacketizeData(sent[i], (uint)(3000 * (i + 1)), 0);
                    for (int i = 0; i < 2; i++)
                    {
                        Assert.True(frames.TryTake(out var frame, TimeSpan.FromSeconds(10)), "no frame came");
                        Assert.Equal(sent[i], frame);
                    }
                }
                finally
                {
                    provider.Shutdown();
                    presenter.Shutdown();
                }
            }
        }
    }
}
