using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.NetworkProjector;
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
                byte[] pixels;
                bool painted = false;
                while (!painted && frames.TryTake(out pixels, Wait))
                {
                    painted = Enumerable.Range(0, pixels.Length / 4).Any(p => pixels[p * 4] != 0 || pixels[p * 4 + 1] != 0 || pixels[p * 4 + 2] != 0);
                }
                Assert.True(painted, "no screen update painted the framebuffer");

                // Typing into the login box makes the server repaint it, over the same encrypted
                // link.
                while (frames.TryTake(out pixels, TimeSpan.FromSeconds(1)))
                {
                }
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
