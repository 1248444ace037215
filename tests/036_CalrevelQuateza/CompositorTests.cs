using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Calrevel.Quateza.Composition;
using FENVAVEL.Inputs;
using Xunit;

namespace Tests.Quateza
{
    /// <summary>
    /// The compositor driver over the native compositor stand-in, loaded as the server loads it
    /// (kernel32's loader, mapped under Mono by the server's config).
    /// </summary>
    public class CompositorTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A source of uncompressed frames that keeps InputBase's source type, as the board's DVI
        /// inputs do.
        /// </summary>
        private sealed class FrameInput : InputBase, IRgbInput
        {
            public event VideoFrameReceivedHandler VideoFrameAvailable = delegate { };

            public override bool IsUserInput => true;

            public void Deliver(IntPtr image, int width, int height)
            {
                VideoFrameAvailable(this, false, new UncompressedVideoFrame(image, UbiPixelFormat.BGRA, width * 4, width, height));
            }
        }

        private sealed class Frame
        {
            public int Output0Offset, Output1Offset, Width, Height;
        }

        private sealed class Compositor : IDisposable
        {
            public readonly CompositorDriver Driver = new CompositorDriver();
            public readonly BlockingCollection<Frame> Frames = new BlockingCollection<Frame>();
            public int Ticks;

            public Compositor(int width, int height, int outputs)
            {
                Driver.VerticalInterval += (s, e) => Interlocked.Increment(ref Ticks);
                Driver.CompositedImageFrameAvailable += (s, memory, offset0, offset1, format, w, h, doDma) =>
                    Frames.Add(new Frame { Output0Offset = offset0, Output1Offset = offset1, Width = w, Height = h });
                Assert.True(Driver.Startup(width, height, outputs, 60f, null));
            }

            public Frame NextFrame()
            {
                while (Frames.TryTake(out _)) { }
                Assert.True(Frames.TryTake(out var frame, Wait), "no composited frame came");
                return frame;
            }

            public void Dispose()
            {
                Driver.Shutdown();
            }
        }

        /// <summary>
        /// WindowData's constructor takes its picture defaults from a source, whose titling colours
        /// are WPF's; the test's windows are made without it.
        /// </summary>
        private static WindowData Window(IInput input, int x, int width)
        {
            var window = (WindowData)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(WindowData));
            window.WindowX = x;
            window.WindowWidth = width;
            window.WindowHeight = 720;
            window.SourceType = input.CompositorSourceType;
            window.SourceIndex = input.CompositorID;
            return window;
        }

        [Fact]
        public void InputsGetTheirOwnSourcesALayoutOfTwoWindowsIsTakenAndFramesComeEachIntervalAtTheOutputSize()
        {
            using (var compositor = new Compositor(1280, 720, 2))
            {
                var one = new ConnectedInput("one");
                var two = new ConnectedInput("two");
                Assert.True(compositor.Driver.AddInput(one));
                Assert.True(compositor.Driver.AddInput(two));
                Assert.True(one.CompositorID >= 0 && two.CompositorID >= 0);
                Assert.NotEqual(one.CompositorID, two.CompositorID);
                one.Push(100);

                var layout = new LayoutData { WindowCount = 2, Windows = new[] { Window(one, 0, 1280), Window(two, 1280, 1280) } };
                Assert.True(compositor.Driver.SetLayout(layout));

                var frame = compositor.NextFrame();
                Assert.Equal(new[] { 1280, 720, 0, 1280 * 720 * 4 }, new[] { frame.Width, frame.Height, frame.Output0Offset, frame.Output1Offset });
                Assert.True(compositor.Ticks > 0);

                // A removed input leaves the compositor: a layout still showing it is refused.
                compositor.Driver.RemoveInput(two);
                Assert.Equal(-1, two.CompositorID);
                Assert.False(compositor.Driver.SetLayout(layout));
            }
        }

        [Fact]
        public void AnH264FrameReachingTheCompositorIsItsInputsFrameWithItsPacketLoss()
        {
            using (var compositor = new Compositor(1280, 720, 1))
            {
                var input = new ConnectedInput("remote");
                var now = 0L;
                input.CurrentElapsedMilliseconds = () => now;
                Assert.True(compositor.Driver.AddInput(input));

                input.Push(new H264Frame { Media = new byte[100], TimeStamp = 1000, averagePacketLossFraction = 0.05 });
                Assert.True(input.CurrentStatus.ExperiencingPacketLoss);
                now = 2001;
                input.CheckAndReportIfStale();
                Assert.True(input.CurrentStatus.SourceStale);

                input.Push(new H264Frame { Media = new byte[100], TimeStamp = 2000 });
                input.CheckAndReportIfStale();
                Assert.Equal(new[] { false, false }, new[] { input.CurrentStatus.SourceStale, input.CurrentStatus.ExperiencingPacketLoss });
            }
        }

        [Fact]
        public void ANewOutputSizeGivesFramesOfThatSize()
        {
            using (var compositor = new Compositor(1920, 1080, 1))
            {
                Assert.Equal(1920, compositor.NextFrame().Width);

                Assert.True(compositor.Driver.Resize(1280, 720, 1, 60f));
                var frame = compositor.NextFrame();
                Assert.Equal(new[] { 1280, 720 }, new[] { frame.Width, frame.Height });
            }
        }

        [Fact]
        public void AFrameSizeReachesItsInputAndABackgroundThatCannotLoadIsReported()
        {
            using (var compositor = new Compositor(1280, 720, 1))
            {
                // An uncompressed source's frame size becomes its input's resolution.
                var input = new FrameInput();
                var resolution = new BlockingCollection<Size>();
                input.InputResolutionChanged += (i, size) => resolution.Add(size);
                Assert.True(compositor.Driver.AddInput(input));
                var image = Marshal.AllocHGlobal(800 * 600 * 4);
                try
                {
                    input.Deliver(image, 800, 600);
                    Assert.True(resolution.TryTake(out var size, Wait));
                    Assert.Equal(new Size(800, 600), size);
                }
                finally
                {
                    compositor.Driver.RemoveInput(input);
                    Marshal.FreeHGlobal(image);
                }

                // A background file it cannot load is reported by name.
                var failed = new BlockingCollection<string>();
                compositor.Driver.BackgroundLoadFailure += (s, fileName) => failed.Add(fileName);
                var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
                Assert.True(compositor.Driver.SetBackground(missing));
                Assert.True(failed.TryTake(out var reported, Wait));
                Assert.Equal(missing, reported);
            }
        }
    }
}
