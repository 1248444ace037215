using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calrevel.IO.PCIe;
using FENVAVEL.Inputs;
using ValreTro.Common;
using ValreTro.Encode;
using ValreTro.Net;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using ValreTro.Net.Rtsp.Request;
using ValreTro.Net.Rtsp.Response;
using ValreTro.Net.Sdp;
using ValreTro.Roles.Encoder;
using Xunit;
using CppTraceQueue = ValreTro.CppDiagnostics.LanviRia.TraceQueue;

namespace Tests.ValreTro
{
    public class RtspTests
    {
        /// <summary>
        /// Stands in for a running encoder resource (which needs the board and a codec to have
        /// parameter sets): fixed SPS/PPS and multicast groups; it records what the server asks.
        /// </summary>
        private class FakeAVResource : IAVResource
        {
            public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> Sessions = new ConcurrentQueue<string>();

            private void Call(string call, string session) { Calls.Enqueue(call); if (session != null) Sessions.Enqueue(session); }

            public string VideoSpsPps { get { return "Z0IAKeKQ,aM4xEg=="; } }
            public IPAddress VideoMulticastEndPointAddress { get { return IPAddress.Parse("239.10.0.1"); } }
            public int VideoMulticastEndPointPort { get { return 5000; } }
            public IPAddress AudioMulticastEndPointAddress { get { return IPAddress.Parse("239.10.0.1"); } }
            public int AudioMulticastEndPointPort { get { return 5002; } }
            public TransportProtocol VideoTransportProtocol { get { return TransportProtocol.RTP_AVP; } }
            public TransportProtocol AudioTransportProtocol { get { return TransportProtocol.RTP_AVP; } }
            public SetupTransport VideoSetupTransportProtocol { get { return SetupTransport.RTP_AVP; } }
            public SetupTransport AudioSetupTransportProtocol { get { return SetupTransport.RTP_AVP; } }
            public string AudioSdp { get { return null; } }
            public string VideoSdp { get { return null; } }
            public MediaDescription AudioMediaDescription { get { return null; } }
            public int HActive { get { return 1280; } }
            public int VActive { get { return 720; } }
            public bool OverrideDefaultEncodeBitRate { get { return false; } }
            public int EncodeBitRateKbs { get { return 0; } }
            public PerformanceCounter PerfCounter { get { return null; } }
            public bool SendAudioData { get; set; }
            public bool SendVideoData { get; set; }

            public bool StartPlaybackForSession(string session, bool video, bool audio) { Call("play " + video + " " + audio, session); return true; }
            public void StopPlaybackForAllSessions() { Call("stop all", null); }
            public void AddVideoUnicastReceiverForSession(string session, IPEndPoint rtp, IPEndPoint rtcp, LowerTransport lowerTransport) { Call("add video " + rtp + " " + rtcp + " " + lowerTransport, session); }
            public void AddAudioUnicastReceiverForSession(string session, IPEndPoint rtp, IPEndPoint rtcp, LowerTransport lowerTransport) { Call("add audio", session); }
            public void RemoveUnicastReceiverForSession(string session) { Call("remove", session); }
            public void RemoveVideoUnicastReceiverForSession(string session) { }
            public void RemoveAudioUnicastReceiverForSession(string session) { }
            public bool Startup(BeginTranscodeOperationEventArgs args, UbiPCIInterface pci, EncoderFPSManager fps, UbiCppTimerNET timer, RGBXToNV12ConverterPool pool, IntPtr compositor, string command, CppTraceQueue trace, PerformanceCounter counter) { return true; }
            public void Shutdown() { }
            public void StartApplication(string app) { }
            public void SendKey(KeyboardAction action) { }
            public void SendMouse(CursorAction action) { }
            public bool EncodeFrame(UbiPixelFormat pixelFormat, int hActive, int vActive, int numImageBytes, DMAMemory data, int offset) { return false; }
        }

        private static RtspEncodeServer StartServer(FakeAVResource source, out int port, ConcurrentQueue<UbiEncodeOperationStatus> statuses)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new RtspEncodeServer();
            server.EncodeOperationStatusEvent += (s, e) => statuses.Enqueue(e.OperationStatus);
            Assert.True(server.Startup(port));
            server.AddSource(0, source, null, AudioInputDeviceName.UnknownAudioDevice, null);
            return server;
        }

        private static RtspClient Connect(int port, string path, string user = null, string password = null)
        {
            var client = new RtspClient { UserName = user, Password = password };
            Assert.True(client.Startup("127.0.0.1", port, path));
            Assert.Equal(200, client.SendRtspOptionsRequest());
            return client;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void ClientDescribesSetsUpPlaysAndTearsDownAUnicastStream()
        {
            var source = new FakeAVResource();
            var statuses = new ConcurrentQueue<UbiEncodeOperationStatus>();
            var server = StartServer(source, out int port, statuses);
            try
            {
                var client = Connect(port, "0?U=1");
                Assert.Equal(200, client.SendRtspDescribeRequest());
                var video = client.GetVideoMediaDescription();
                Assert.Equal("H264", video.MediaEncodingName);
                Assert.Equal(90000, video.MediaClockRate);
                Assert.Null(client.GetAudioMediaDescription());
                byte[] sps = null, pps = null;
                Assert.True(client.GetH264SPSPPS(ref sps, ref pps));
                Assert.Equal(Convert.FromBase64String("Z0IAKeKQ"), sps);
                Assert.Equal(Convert.FromBase64String("aM4xEg=="), pps);

                string url = client.GetH264SetupURL();
                Assert.Equal(string.Format("rtsp://127.0.0.1:{0}/0?A=0&V=1&U=1", port), url);
                client.RtpPort = 6000;
                client.RtcpPort = 6001;
                Assert.Equal(200, client.SendRtspSetupRequest(url));
                Assert.True(client.IsUniCast);
                Assert.Equal(200, client.SendRtspPlayRequest(url));
                Assert.Equal(200, client.SendRtspTeardownRequest(url));

                Assert.Equal(new[] { "add video 127.0.0.1:6000 127.0.0.1:6001 UDP", "play True False", "stop all", "remove" }, source.Calls);
                Assert.Single(source.Sessions.Distinct());
                Assert.Equal(UbiEncodeOperationStatus.Stopped, statuses.Last());

                // the session is gone
                Assert.Equal(454, client.SendRtspPlayRequest(url));
                client.Shutdown(null);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void MulticastSetupHandsOutTheSourceGroup()
        {
            var source = new FakeAVResource();
            var server = StartServer(source, out int port, new ConcurrentQueue<UbiEncodeOperationStatus>());
            try
            {
                var client = Connect(port, "0");
                Assert.Equal(200, client.SendRtspDescribeRequest());
                Assert.Equal("239.10.0.1", client.MultiCastAddress);
                Assert.Equal(5000, client.GetVideoMediaDescription().MediaPort);

                Assert.Equal(200, client.SendRtspSetupRequest(client.GetH264SetupURL()));
                Assert.False(client.IsUniCast);
                Assert.Equal("239.10.0.1", client.MultiCastAddress);
                Assert.Equal(5000, client.RtpPort);
                Assert.Equal(5001, client.RtcpPort);
                Assert.Empty(source.Calls);
                client.Shutdown(null);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void SessionLivesWhileItsConnectionSendsRequestsAndTimesOutAfter()
        {
            var source = new FakeAVResource();
            var statuses = new ConcurrentQueue<UbiEncodeOperationStatus>();
            var server = StartServer(source, out int port, statuses);
            server.SessionTimeout = 2;
            try
            {
                var client = Connect(port, "0?U=1");
                Assert.Equal(200, client.SendRtspDescribeRequest());
                Assert.Equal(200, client.SendRtspSetupRequest(client.GetH264SetupURL()));

                // OPTIONS names no session, yet keeps the sessions of its connection alive
                for (int i = 0; i < 6; i++)
                {
                    Thread.Sleep(500);
                    Assert.Equal(200, client.SendRtspOptionsRequest());
                }
                Assert.DoesNotContain("stop all", source.Calls);

                Assert.True(WaitFor(() => source.Calls.Contains("stop all")));
                Assert.Contains("remove", source.Calls);
                Assert.True(WaitFor(() => statuses.Last() == UbiEncodeOperationStatus.Stopped));
                client.Shutdown(null);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheDigestChallenge()
        {
            var server = StartServer(new FakeAVResource(), out int port, new ConcurrentQueue<UbiEncodeOperationStatus>());
            server.SetRtspUserPass("viewer", "secret");
            try
            {
                // OPTIONS needs no login; DESCRIBE is retried once with the challenge and refused again
                var wrong = Connect(port, "0", "viewer", "wrong");
                Assert.Equal(401, wrong.SendRtspDescribeRequest());
                Assert.Contains("WWW-Authenticate: Digest realm=\"TheGreatCalrevelRealm\", nonce=\"" + wrong.DigestAuth.Nonce + "\"", wrong.Response);
                Assert.Equal("TheGreatCalrevelRealm", wrong.DigestAuth.Realm);
                wrong.Shutdown(null);

                var right = Connect(port, "0", "viewer", "secret");
                Assert.Equal(200, right.SendRtspDescribeRequest());
                Assert.Equal(200, right.SendRtspSetupRequest(right.GetH264SetupURL()));
                right.Shutdown(null);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void PlayRangesInSecondsGiveTheirStopTimeInSeconds()
        {
            var response = new RtspPlayResponse();
            response.Parse("RTSP/1.0 200 OK\r\nCSeq: 4\r\nSession: 12345678\r\nRange: npt=0.000-634.566\r\n\r\n");
            Assert.Equal(TimeSpan.FromSeconds(634.566), response.StopTime);

            var request = new RtspPlayRequest();
            request.Parse("PLAY rtsp://127.0.0.1/live RTSP/1.0\r\nCSeq: 4\r\nSession: 12345678\r\nRange: npt=0.000-30\r\n\r\n");
            Assert.Equal(TimeSpan.FromSeconds(30), request.StopTime);
        }

        [Fact]
        public void CameraDescribeReplyIsReadIntoMediaDescriptions()
        {
            string reply = "RTSP/1.0 200 OK\r\nCSeq: 2\r\nContent-Base: rtsp://camera/live/\r\nContent-Type: application/sdp\r\n\r\n" +
                "v=0\r\no=- 1 1 IN IP4 10.0.0.5\r\ns=Live\r\nt=0 0\r\n" +
                "m=video 0 RTP/AVP 96\r\nc=IN IP4 239.0.0.9/16\r\na=rtpmap:96 H264/90000\r\n" +
                "a=fmtp:96 profile-level-id=42e01f;sprop-parameter-sets=Z0IA,aM4=;packetization-mode=1\r\na=control:track1\r\n" +
                "m=application 0 RTP/AVP 107\r\na=control:track3\r\n" +
                "m=audio 0 RTP/AVP 97\r\na=rtpmap:97 mpeg4-generic/48000/2\r\n" +
                "a=fmtp:97 streamtype=5; Mode=AAC-hbr; sizelength=13; config=1190\r\na=control:track2\r\n";

            var response = new RtspDescribeResponse();
            response.Parse(reply);

            Assert.Equal(200, response.ResponseCode);
            Assert.Equal("rtsp://camera/live/", response.ContentBase);
            // the media-level connection stands in for the missing session one, without its ttl
            Assert.Equal("239.0.0.9", response.Content.SessionDescription.ConnectionAddress);
            Assert.Equal("10.0.0.5", response.Content.SessionDescription.OriginAddress);
            // the application section is skipped whole
            Assert.Equal("Video Audio", string.Join(" ", response.Content.MediaDescriptions.Select(m => m.MediaType)));
            var audio = response.Content.MediaDescriptions[1];
            Assert.Equal("track2", audio.Attributes["control"]);
            Assert.Equal(48000, audio.MediaClockRate);
            Assert.Equal(RtpPacketType.AudioAACHbr, RtpPacketFactory.GetPacketType(audio));

            byte[] sps = null, pps = null;
            Assert.True(RtspClient.GetH264SPSPPS(response.Content.MediaDescriptions, ref sps, ref pps));
            Assert.Equal(new byte[] { 0x67, 0x42, 0x00 }, sps);
            Assert.Equal(new byte[] { 0x68, 0xCE }, pps);
        }
    }
}
