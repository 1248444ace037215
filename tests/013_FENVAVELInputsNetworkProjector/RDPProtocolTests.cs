using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.NetworkProjector;
using FENVAVEL.Inputs.NetworkProjector.Response;
using FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes;
using Xunit;

namespace Tests.NetworkProjector
{
    /// <summary>
    /// The RDP client against a real RDP server: xrdp with standard RDP security on 127.0.0.1:3389,
    /// started by .ci/run. Its login screen is painted without any desktop session.
    /// </summary>
    public class RDPProtocolTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void SessionPaintsTheServerScreenAndTakesKeyAndMouse()
        {
            var frames = new BlockingCollection<byte[]>();
            var rdp = new RDPProtocol("127.0.0.1", 3389, 1024, 768, "auth1", 0);
            rdp.VideoFrameAvailable += (input, reset, frame) =>
            {
                var pixels = new byte[frame.Stride * frame.Height];
                Marshal.Copy(frame.ImagePtr, pixels, 0, pixels.Length);
                frames.Add(pixels);
            };
            try
            {
                Assert.True(rdp.Startup(), "no RDP session to xrdp on 127.0.0.1:3389");
                Assert.Equal(new System.Drawing.Size(1024, 768), rdp.InputResolution);

                // The framebuffer starts black; the login screen paints over it.
                byte[] pixels = null;
                bool painted = false;
                while (!painted && frames.TryTake(out pixels, Wait))
                {
                    painted = Enumerable.Range(0, pixels.Length / 4).Any(p => pixels[p * 4] != 0 || pixels[p * 4 + 1] != 0 || pixels[p * 4 + 2] != 0);
                }
                Assert.True(painted, "no screen update painted the framebuffer");

                // Typing into the login box makes the server repaint it, over the same encrypted
                // link.
                byte[] screen = pixels;
                while (frames.TryTake(out pixels, TimeSpan.FromSeconds(1)))
                {
                    screen = pixels;
                }
                // The login screen shows xrdp's logo, whose bitmaps arrive compressed.
                Assert.True(ShowsLogo(screen, 1024, 768), "xrdp's logo not painted as its file has it");
                rdp.SendMouseMove(300, 300);
                rdp.SendKey(0x1E, false);
                rdp.SendKey(0x1E, true);
                Assert.True(frames.TryTake(out pixels, Wait), "no screen update after the key");
                Assert.True(rdp.IsRunning && rdp.IsInputConnected);
            }
            finally
            {
                rdp.Shutdown();
            }
            Assert.False(rdp.IsInputConnected);
            // xrdp compresses its bitmaps (bitmap_compression is on); every one was decompressed.
            Assert.Equal(0L, typeof(RDPProtocol).GetField("compressedBitmapsNotPainted", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rdp));
        }

        /// <summary>
        /// True when some area of the screen (BGRA rows) equals xrdp's logo file pixel for pixel.
        /// </summary>
        private static bool ShowsLogo(byte[] screen, int width, int height)
        {
            using (var logo = new System.Drawing.Bitmap("/usr/share/xrdp/xrdp_logo.bmp"))
            {
                int w = logo.Width, h = logo.Height;
                int[] rgb = Enumerable.Range(0, w * h).Select(i => logo.GetPixel(i % w, i / w).ToArgb() & 0xFFFFFF).ToArray();
                return Enumerable.Range(0, (width - w + 1) * (height - h + 1)).Any(at => Enumerable.Range(0, w * h).All(i =>
                {
                    int p = ((at / (width - w + 1) + i / w) * width + at % (width - w + 1) + i % w) * 4;
                    return (screen[p] | (screen[p + 1] << 8) | (screen[p + 2] << 16)) == rgb[i];
                }));
            }
        }

        [Fact]
        public void UncompressedCachedBitmapAndTheOrderAfterItPaint()
        {
            byte[] update =
            {
                0x02, 0x00,                                     // two orders
                0x03, 0x0D, 0x00, 0x28, 0x00, 0x04,             // cache bitmap rev2, 24 bpp, cache 0, uncompressed,
                0x02, 0x02, 0x10, 0x01,                         // 2 x 2, 16 bytes, index 1; no compressed-data header
                0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0, 0,       // bottom row, padded to 4 bytes
                0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0, 0,       // top row
                0x09, 0x0D, 0xFF, 0x01, 0x00, 0x00,             // MemBlt, all fields: cache 0,
                0x0A, 0x00, 0x05, 0x00, 0x02, 0x00, 0x02, 0x00, // at 10, 5, 2 x 2,
                0xCC, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00        // SRCCOPY from 0, 0 of index 1
            };
            var rdp = new RDPProtocol("127.0.0.1", 0, 16, 16, "auth1", 0);
            byte[] pixels = null;
            rdp.VideoFrameAvailable += (input, reset, frame) =>
            {
                pixels = new byte[frame.Stride * frame.Height];
                Marshal.Copy(frame.ImagePtr, pixels, 0, pixels.Length);
            };
            // The screen as a demand active makes it, and the update as a fast-path PDU holds it.
            typeof(RDPProtocol).GetField("frameBuffer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(rdp,
                Activator.CreateInstance(typeof(RDPProtocol).Assembly.GetType("FENVAVEL.Inputs.NetworkProjector.RdpFrameBuffer"), 16, 16));
            var pdu = new FastPathPDU();
            typeof(FastPathPDU).GetField("ms", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pdu, new MemoryStream(update));

            OrderUpdateType.Create(pdu, rdp);
            Assert.Equal(new byte[] { 0x77, 0x88, 0x99, 0xFF, 0xAA, 0xBB, 0xCC, 0xFF }, pixels.Skip((5 * 16 + 10) * 4).Take(8));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0xFF, 0x44, 0x55, 0x66, 0xFF }, pixels.Skip((6 * 16 + 10) * 4).Take(8));
        }

        [Fact]
        public void AnUnencryptedFastPathUpdateIsReadToItsEndAndNoFurther()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (var server = listener.AcceptTcpClient())
                    {
                        // Two PDUs in one write; each length counts its action and length bytes.
                        server.GetStream().Write(new byte[] { 0x00, 0x05, 0xAA, 0xBB, 0xCC, 0x00, 0x03, 0xDD }, 0, 8);
                        var ns = client.GetStream();
                        ns.ReadTimeout = 5000;
                        var pdu = FastPathPDU.FromNetworkStream((byte)ns.ReadByte(), ns, null, null, null, null, 0);
                        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, pdu.FastPathUpdateStream().ToArray());
                        Assert.Equal(new[] { 0x00, 0x03, 0xDD }, new[] { ns.ReadByte(), ns.ReadByte(), ns.ReadByte() });
                    }
                }
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void AStillScreenPastTheFrameLimitIsNotStale()
        {
            // An RDP server sends nothing while its screen does not change.
            var rdp = new RDPProtocol("127.0.0.1", 0, 16, 16, "auth1", 0);
            long now = 0;
            rdp.CurrentElapsedMilliseconds = () => now;
            rdp.CheckAndReportIfStale();
            now = 60000;
            rdp.CheckAndReportIfStale();
            Assert.False(rdp.CurrentStatus.SourceStale);
        }

        [Fact]
        public void StartupFailsCleanlyWhenNothingListens()
        {
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var rdp = new RDPProtocol("127.0.0.1", port, 1024, 768, "auth1", 0);
            Assert.False(rdp.Startup());
            Assert.False(rdp.IsRunning);
        }
    }
}
