/*
 * Creates a SystemTimersTimer and starts it before returning, so the timing begins at once.
 */
using System;

namespace FENVAVEL.Concurrency.Timer
{
    [IgnoreCodeCoverage]
    public class SystemTimersTimerFactory : ITimerFactory
    {
        public ITimer StartNewTimer(double seconds, bool repeat, Action<ITimer> callback)
        {
            var timer = new SystemTimersTimer(seconds, repeat, callback);
            timer.Start();
            return timer;
        }
    }
}
