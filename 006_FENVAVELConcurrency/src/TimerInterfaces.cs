/*
 * A timer exposes only Stop, and the factory returns timers that are already started.
 */
using System;

namespace FENVAVEL.Concurrency
{
    public interface ITimer
    {
        void Stop();
    }

    public interface ITimerFactory
    {
        ITimer StartNewTimer(double seconds, bool repeat, Action<ITimer> callback);
    }
}
