/*
 * Defines a stopwatch abstraction and a factory that pairs Make with Release. Timing code can then
 * run on the real clock or on another implementation.
 */
using System;

namespace FENVAVEL.Concurrency
{
    public interface IStopwatch
    {
        TimeSpan Elapsed { get; }
        long ElapsedMilliseconds { get; }
        long ElapsedTicks { get; }
        bool IsRunning { get; }
        void Reset();
        void Restart();
        void Start();
        void Stop();
    }

    public interface IStopwatchFactory
    {
        IStopwatch Make();
        void Release(IStopwatch stopwatch); 
    }
}
