/*
 * Wraps System.Timers.Timer, with the interval in milliseconds equal to seconds times 1000, so 2.5
 * becomes 2500. Start sets AutoReset from repeat, so a non-repeating timer fires once. The
 * callback receives this timer so it can call Stop.
 */
using System;
using System.Timers;
using FENVAVEL.Logging;

namespace FENVAVEL.Concurrency.Timer
{
    [IgnoreCodeCoverage]
    public class SystemTimersTimer : ITimer
    {
        private readonly bool _repeat;
        private readonly Action<ITimer> _callback;
        private readonly System.Timers.Timer _wrappedTimer;

        public SystemTimersTimer(double seconds, bool repeat, Action<ITimer> callback)
        {
            _repeat = repeat;
            _callback = callback;
            _wrappedTimer = new System.Timers.Timer(seconds * 1000);
        }

        public void Start()
        {
            _wrappedTimer.Enabled = true;
            _wrappedTimer.AutoReset = _repeat;
            // Elapsed is raised on thread-pool threads, so the callback runs off the caller's
            // thread.
            _wrappedTimer.Elapsed += (s, e) =>
            {
                _callback(this);
            };
            _wrappedTimer.Start();
        }

        public void Stop()
        {
            _wrappedTimer.Stop();
        }
    }
}
