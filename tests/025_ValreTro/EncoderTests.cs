using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FENVAVEL.Inputs;
using ValreTro.Common;
using ValreTro.Encode;
using ValreTro.Net;
using ValreTro.Net.Rtsp;
using ValreTro.Roles.Encoder;
using Xunit;
using CppTraceQueue = ValreTro.CppDiagnostics.LanviRia.TraceQueue;

namespace Tests.ValreTro
{
    public class EncoderTests
    {
        private static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A client that has sent OPTIONS (it sends only the methods the server listed).
        /// </summary>
        private static RtspClient Connect(int port, string path, int optionsStatus = 200, string user = null, string password = null)
        {
            var client = new RtspClient { UserName = user, Password = password };
            Assert.True(client.Startup("127.0.0.1", port, path));
            Assert.Equal(optionsStatus, client.SendRtspOptionsRequest());
            return client;
        }

        /// <summary>
        /// Source's constructor builds its titling overrides, whose colours are WPF types that Mono
        /// cannot load; the encoder never reads them, so the sources are made without it.
        /// </summary>
        internal static T Made<T>() where T : Source
        {
            return (T)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(T));
        }

        [Fact]
        public void RoleManagerWithoutBoardServesEachOperationOverRtspUntilItEnds()
        {
            int port = FreeTcpPort();
            var manager = new EncoderRoleManager(null);
            Assert.True(manager.Startup(null));
            try
            {
                var input = Made<UbiVideoSource>();
                input.ID = 3; input.HActive = 1280; input.VActive = 720; input.Name = "input";
                var output = Made<RtspStreamSource>();
                output.ID = 3; output.HActive = 1280; output.VActive = 720; output.Port = port;
                var args = new BeginTranscodeOperationEventArgs(input, output,
                    new RtpEncodingSettings { RtspPort = port, VideoWidth = 1280, VideoHeight = 720, VideoBitRate = 2048 },
                    UbiPixelFormat.RGBA);
                Assert.NotNull(manager.BeginTranscodeOperationSync(args));

                var client = Connect(port, "3?U=1");
                Assert.Contains(RtspAction.DESCRIBE, client.AvailableActions);
                Assert.Equal(200, client.SendRtspDescribeRequest());
                Assert.True(client.HasH264VideoStream());
                Assert.Contains("/3?", client.GetH264SetupURL());
                client.Shutdown(null);

                // the login set on the manager guards the encode server
                manager.SetRtspUserPass("viewer", "secret");
                client = Connect(port, "3?U=1");
                Assert.Equal(401, client.SendRtspDescribeRequest());
                client.Shutdown(null);
                client = Connect(port, "3?U=1", 200, "viewer", "secret");
                Assert.Equal(200, client.SendRtspDescribeRequest());
                client.Shutdown(null);
                manager.ClearRtspAuth();

                // an ended operation is no longer served
                manager.EndTranscodeOperationsSync();
                client = Connect(port, "3?U=1", 400);
                client.Shutdown(null);
            }
            finally
            {
                manager.Shutdown();
            }
        }

        [Fact]
        public void ReachbackTimerFiresEveryPeriodUntilShutdown()
        {
            using (var traceQueue = new CppTraceQueue())
            {
                var timer = new UbiCppTimerNET(traceQueue);
                int fired = 0;
                timer.TimerFired += (s, e) => Interlocked.Increment(ref fired);
                timer.Startup();
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (Volatile.Read(ref fired) < 10 && DateTime.UtcNow < deadline)
                    Thread.Sleep(20);
                timer.Shutdown();

                int atShutdown = Volatile.Read(ref fired);
                Assert.True(atShutdown >= 10, "fired " + atShutdown);
                Thread.Sleep(200);
                Assert.Equal(atShutdown, Volatile.Read(ref fired));
            }
        }

        [Fact]
        public void FpsBudgetServesMandatorySourcesFirstAndSharesTheRest()
        {
            var manager = new EncoderFPSManager();
            var mandatory1 = new EncoderFPSManager.SourceFPS(1, 30, true);
            var mandatory2 = new EncoderFPSManager.SourceFPS(2, 30, true);
            var shared1 = new EncoderFPSManager.SourceFPS(3, 30);
            var shared2 = new EncoderFPSManager.SourceFPS(4, 30);
            var mandatory3 = new EncoderFPSManager.SourceFPS(5, 30, true);

            Assert.True(manager.AcquireFPS(mandatory1));
            Assert.True(manager.AcquireFPS(mandatory2));
            Assert.Equal(30, mandatory2.ActualFPS.fps);
            Assert.Equal(20, manager.AvailableFPS());

            // a shared source gets what is left, a second one halves it
            Assert.True(manager.AcquireFPS(shared1));
            Assert.Equal(20, shared1.ActualFPS.fps);
            Assert.True(manager.AcquireFPS(shared2));
            Assert.Equal(10, shared1.ActualFPS.fps);
            Assert.Equal(10, shared2.ActualFPS.fps);

            // shared sources cannot give up enough for a third mandatory source
            Assert.False(manager.AcquireFPS(mandatory3));
            Assert.Equal(0, mandatory3.ActualFPS.fps);

            // a released mandatory source's frames go to the shared ones
            manager.ReleaseFPS(mandatory1);
            Assert.Equal(25, shared1.ActualFPS.fps);
            Assert.Equal(25, shared2.ActualFPS.fps);
            Assert.Equal(0, manager.AvailableFPS());
        }

        [Fact]
        public void FramesReturnToTheSourcesAndThePoolTheyCameFrom()
        {
            // a shared source starved by a mandatory one gets frames again when it is released
            var manager = new EncoderFPSManager();
            var shared = new EncoderFPSManager.SourceFPS(3, 30);
            var mandatory = new EncoderFPSManager.SourceFPS(4, 20, true);
            Assert.True(manager.AcquireFPS(new EncoderFPSManager.SourceFPS(1, 30, true)));
            Assert.True(manager.AcquireFPS(new EncoderFPSManager.SourceFPS(2, 30, true)));
            Assert.True(manager.AcquireFPS(shared));
            Assert.True(manager.AcquireFPS(mandatory));
            Assert.Equal(0, shared.ActualFPS.fps);
            manager.ReleaseFPS(mandatory);
            Assert.Equal(20, shared.ActualFPS.fps);

            // a rate that is not a multiple of 5 takes as many slots as it gives back
            manager = new EncoderFPSManager();
            var twelve = new EncoderFPSManager.SourceFPS(1, 12, true);
            Assert.True(manager.AcquireFPS(twelve));
            manager.ReleaseFPS(twelve);
            Assert.Equal(80, manager.AvailableFPS());
        }
    }
}
