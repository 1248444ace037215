using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calrevel.Wifi.WFD;
using Xunit;

namespace Tests.Wifi
{
    public class MiracastSinkTests
    {
        // The sink writes the fixed file c:\data\android.ts. With MONO_IOMAP=all Mono opens that as
        // c:/data/android.ts below the working folder, so the test provides that folder, as the unit has c:\data.
        private const string CaptureFolder = "c:/data";
        private const string CaptureFile = "c:/data/android.ts";

        private static byte[] ReadCapture()
        {
            try { return File.ReadAllBytes(CaptureFile); }
            catch (IOException) { return new byte[0]; }
        }

        [Fact]
        public void SinkOnPort7236WritesTheRtpPayloadOfALoopbackDatagram()
        {
            if (Directory.Exists("c:"))
            {
                Directory.Delete("c:", true);
            }
            Directory.CreateDirectory(CaptureFolder);
            var sink = new UDPMiracastSink();
            Assert.True(sink.Startup());
            try
            {
                var header = new byte[12];
                var payload = Enumerable.Range(1, 188).Select(i => (byte)i).ToArray();
                var sinkEndpoint = new IPEndPoint(IPAddress.Loopback, 7236);
                using (var sender = new UdpClient())
                {
                    sender.Send(header.Concat(payload).ToArray(), 12 + payload.Length, sinkEndpoint);
                    sender.Send(header, 12, sinkEndpoint); // a bare RTP header adds nothing
                    sender.Send(header.Concat(payload).ToArray(), 12 + payload.Length, sinkEndpoint);
                }

                var expected = payload.Concat(payload).ToArray();
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline && ReadCapture().Length < expected.Length)
                {
                    Thread.Sleep(20);
                }
                Assert.Equal(expected, ReadCapture());
            }
            finally
            {
                sink.Cleanup();
                Directory.Delete("c:", true);
            }
        }
    }
}
