using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Calrevel.Quateza;
using Calrevel.Quateza.Composition;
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
