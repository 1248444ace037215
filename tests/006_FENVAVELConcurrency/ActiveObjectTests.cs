using System;
using System.Collections.Generic;
using System.Threading;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Concurrency.Timer;
using Xunit;

namespace Tests.Concurrency
{
    public class ActiveObjectTests
    {
        [Theory]
        [InlineData(ActiveObjectScheduler.Default)]
        [InlineData(ActiveObjectScheduler.ThreadPoolScheduler)]
        [InlineData(ActiveObjectScheduler.Pool)]
        public void QueuedWorkRunsByPriorityThenStopBlocksUntilDone(ActiveObjectScheduler scheduler)
        {
            var factory = new StandardActiveObjectFactory();
            var ao = factory.Make(scheduler, shouldRunOnTimeBasedQueue: false, name: "test " + scheduler);
            var gate = new ManualResetEvent(false);
            var order = new List<string>();
            ao.Enqueue(() => gate.WaitOne());
            ao.Enqueue(() => order.Add("low"), true, WorkPriority.Low);
            ao.Enqueue(() => order.Add("medium"));
            ao.Enqueue(() => { throw new InvalidOperationException("caught and logged"); });
            ao.Enqueue(() => order.Add("high"), true, WorkPriority.High);
            var releasing = new Thread(() => factory.Release(ao, shouldEnsureCompleteAll: true, finalAction: () => order.Add("final")));
            releasing.Start();
            SpinWait.SpinUntil(() => releasing.ThreadState == ThreadState.WaitSleepJoin, 5000);
            gate.Set();
            Assert.True(releasing.Join(5000));

            // The stop marker is queued at medium priority, so low priority work never runs.
            Assert.Equal(new[] { "high", "medium", "final" }, order);
        }

        [Fact]
        public void StopWithoutBlockingFromTheWorkerThreadEndsIt()
        {
            var factory = new StandardActiveObjectFactory();
            var ao = factory.Make(ActiveObjectScheduler.Default, name: "self stopping");
            var stopped = new ManualResetEvent(false);
            ao.Enqueue(() => factory.Release(ao, false, () => stopped.Set()));
            Assert.True(stopped.WaitOne(5000));
        }

        [Fact]
        public void TimerFactoryFiresRepeatedlyUntilStopped()
        {
            var fired = 0;
            var twice = new ManualResetEvent(false);
            var timer = new SystemTimersTimerFactory().StartNewTimer(0.05, true, t => { if (Interlocked.Increment(ref fired) == 2) twice.Set(); });
            Assert.True(twice.WaitOne(5000));
            timer.Stop();
        }
    }
}
