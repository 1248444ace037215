using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Calrevel.Quateza;
using Calrevel.Quateza.Composition;
using FENVAVEL.Inputs;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Xunit;

namespace Tests.Quateza
{
    public partial class QuatezaServerTests
    {
        private static CompositorDriver Compositor(Unit unit)
        {
            return (CompositorDriver)typeof(QuatezaServer).GetField("_compositor", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(unit.Server);
        }

        [NeedsWpfFact]
        public void TheShownLayersReachTheCompositorAsWindowsOverTheBackground()
        {
            using (var unit = new Unit())
            {
                Assert.True(unit.Server.StartNetworkServices());
                using (new Laptops(unit))
                {
                    Settle(unit);
                    var compositor = Compositor(unit);
                    var deadline = DateTime.Now + Wait;
                    while (compositor.Layout.WindowCount < 3 && DateTime.Now < deadline)
                        Thread.Sleep(50);

                    var windows = compositor.Layout.Windows.Select(w => new Rectangle(w.WindowX, w.WindowY, w.WindowWidth, w.WindowHeight)).ToList();
                    Assert.Equal(new Rectangle(0, 0, 1920, 1080), windows[0]);
                    Assert.Equal(unit.Server.GetInputLocations().Select(l => l.Item2), windows.Skip(1));
                    Assert.Equal(3, compositor.Layout.Windows.Select(w => w.SourceIndex).Distinct().Count());
                }
            }
        }

        /// <summary>
        /// The compositor's vertical interval finds an input stale once its frames stop for longer
        /// than its limit (2 s); the frames' packet loss reaches it through the compositor driver.
        /// </summary>
        [NeedsWpfFact]
        public void AnH264InputReadsFrozenWhileItsFramesStopAndLaggingWhileTheyLosePackets()
        {
            using (var unit = new Unit())
            {
                var provider = new Provider();
                unit.InputManager.AddInputProvider(provider);
                var input = new ConnectedInput("Remote");
                provider.Add(input);
                // Decoding, as the compositor's play report says of a source it plays.
                input.updateVideoStatus(true, true, false, false, false);

                input.Push(new H264Frame { Media = new byte[100], TimeStamp = 1000 });
                AssertStatusBecomes(unit, CurrentInputStatus.Okay);
                AssertStatusBecomes(unit, CurrentInputStatus.Frozen);
                input.Push(new H264Frame { Media = new byte[100], TimeStamp = 2000 });
                AssertStatusBecomes(unit, CurrentInputStatus.Okay);
                input.Push(new H264Frame { Media = new byte[100], TimeStamp = 3000, averagePacketLossFraction = 0.05 });
                AssertStatusBecomes(unit, CurrentInputStatus.Lagging);
            }
        }

        private static void AssertStatusBecomes(Unit unit, CurrentInputStatus status)
        {
            var deadline = DateTime.Now + Wait;
            while (unit.Inputs().Single().Status != status && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.Equal(status, unit.Inputs().Single().Status);
        }

        [Fact]
        public void AColorBackgroundReachesTheCompositorAsAFileOfThatColour()
        {
            using (var unit = new Unit())
            {
                var settings = unit.Client.GetNodeSettings().Response;
                settings.BackgroundType = BackgroundOption.Color;
                settings.BackgroundColor = "#204080";
                Assert.True(unit.Client.SetNodeSettings(settings).Response);
                using (var background = new Bitmap(Compositor(unit).Background))
                    Assert.Equal(new[] { 1920, 1080, Color.FromArgb(0x20, 0x40, 0x80).ToArgb() },
                        new[] { background.Width, background.Height, background.GetPixel(960, 540).ToArgb() });
            }
        }
    }
}
