using System;
using System.Collections.Generic;
using System.Threading;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Inputs;
using Xunit;

namespace Tests.Inputs
{
    public class InputTests
    {
        class FakeInput : H264InputBase
        {
            public void Push(MediaData data) { OnMediaEvent(data); }
        }

        static FakeInput MakeInput(Func<long> clock, List<string> events)
        {
            var input = new FakeInput { CurrentElapsedMilliseconds = clock };
            input.InputStatusChanged += (i, s) => events.Add(string.Format("delay={0}/{1} vol={2} loss={3}/{4} stale={5}",
                s.ExperiencingDelay, s.currentDelay_ms, s.ExperiencingVolatility, s.ExperiencingPacketLoss, s.packetLossPercent, s.SourceStale));
            return input;
        }

        [Fact]
        public void FramesArrivingLaterEachTimeReportDelayThenVolatility()
        {
            long now = 0;
            var events = new List<string>();
            var input = MakeInput(() => now, events);
            input.IsUsingTimestamps = true;
            // Sent every 33 ms, received every 133 ms: after the 38-frame warm-up each frame adds
            // 8 x 100 - 1 ms of delay and 100 ms per frame of jitter.
            for (int i = 0; i < 60; i++)
            {
                now = i * 133;
                input.TrackNetworkMetrics(i * 33000L, 0);
            }
            Assert.Equal(new[]
            {
                "delay=True/4794 vol=False loss=False/0 stale=False",   // 6th tracked frame: 6 x 799 > 4250
                "delay=True/15980 vol=True loss=False/0 stale=False",   // 20th: 20 x 100 / 30 > 65
            }, events);
        }

        [Fact]
        public void LossAndStaleGapRaiseAndClearTheirFlags()
        {
            long now = 10000;
            var events = new List<string>();
            var input = MakeInput(() => now, events);
            input.TrackNetworkMetrics(0, 0.005);
            input.TrackNetworkMetrics(1000, 0.001);     // at the 0.1% threshold counts as recovered
            now += 2001;
            input.CheckAndReportIfStale();
            now += 10;
            input.TrackNetworkMetrics(2000, 0);
            input.CheckAndReportIfStale();
            Assert.Equal(new[]
            {
                "delay=False/0 vol=False loss=True/0.5 stale=False",
                "delay=False/0 vol=False loss=False/0.1 stale=False",
                "delay=False/2001 vol=False loss=False/0.1 stale=True",
                "delay=False/0 vol=False loss=False/0 stale=False",
            }, events);
        }

        [Fact]
        public void AGapPastIntsRangeAndFramesAfterARestartedStreamAreRead()
        {
            // Before any frame the gap is the whole clock (late 2024 in ms, 1000 past a multiple of
            // 2^32): the source is stale.
            long now = 14878L * 4294967296 + 1000;
            var events = new List<string>();
            var input = MakeInput(() => now, events);
            input.CheckAndReportIfStale();
            Assert.True(input.CurrentStatus.SourceStale);

            // A stream that starts over sends lower timestamps; once reset, its frames count again.
            input.TrackNetworkMetrics(2000000, 0);
            input.TrackNetworkMetrics(1000000, 0);
            input.ResetNetworkMetricTracking();
            now += 2500;
            input.TrackNetworkMetrics(33000, 0);
            input.CheckAndReportIfStale();
            Assert.False(input.CurrentStatus.SourceStale);
        }

        [Fact]
        public void ActiveObjectH264InputPassesCallsFramesAndStatusThrough()
        {
            var factory = new StandardActiveObjectFactory();
            var commands = factory.Make(ActiveObjectScheduler.Default, name: "input commands");
            var events = factory.Make(ActiveObjectScheduler.Default, name: "input events");
            var inner = new FakeInput();
            var wrapper = new ActiveObjectH264Input(commands, events, inner);
            var statusSeen = new ManualResetEvent(false);
            var mediaSeen = new ManualResetEvent(false);
            IInput statusFrom = null;
            MediaEventArgs media = null;
            int eventThread = 0;
            wrapper.InputStatusChanged += (i, s) => { statusFrom = i; eventThread = Thread.CurrentThread.ManagedThreadId; statusSeen.Set(); };
            wrapper.MediaEvent += m => { media = m; mediaSeen.Set(); };

            wrapper.Rotation = 90;
            Assert.Equal(90, wrapper.Rotation);
            wrapper.updateVideoStatus(true, false, false, false, false);
            Assert.True(wrapper.CurrentStatus.initialized);
            Assert.True(statusSeen.WaitOne(5000));
            Assert.Same(inner, statusFrom);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, eventThread);

            var frame = new H264Frame { FrameData = new byte[] { 0, 0, 0, 1, 0x65 } };
            inner.Push(frame);
            Assert.True(mediaSeen.WaitOne(5000));
            Assert.Same(frame, media.mediaData);

            factory.Release(commands, true);
            factory.Release(events, true);
        }

        [Fact]
        public void AnH264FrameReadsItsTypeAndReferenceFlagFromTheNalHeader()
        {
            // nal_ref_idc is bits 0x60 of the header: 2 on this P slice, 0 on the SEI.
            bool isRefFrame;
            Assert.Equal(NalUnit.PFrame, new H264Frame { FrameData = new byte[] { 0, 0, 0, 1, 0x41 } }.GetFrameType(out isRefFrame));
            Assert.True(isRefFrame);
            Assert.False(new H264Frame { FrameData = new byte[] { 0, 0, 0, 1, 0x06 } }.IsRefFrame());
            // A start code in the last byte has no header after it.
            Assert.Equal(NalUnit.Unknown, new H264Frame { FrameData = new byte[] { 0, 0, 1 } }.NalType);
        }
    }
}
