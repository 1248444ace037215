/*
 * Adapts System.Diagnostics.Stopwatch to IStopwatch by forwarding each member to the wrapped
 * instance. The factory returns a new, stopped stopwatch from each Make, and Release does nothing.
 */
using System;
using System.Diagnostics;

namespace FENVAVEL.Concurrency.Stopwatch
{
    [IgnoreCodeCoverage]
    public class SystemDiagnosticsStopwatch : IStopwatch
    {
        private readonly System.Diagnostics.Stopwatch _wrappedStopwatch;

        public TimeSpan Elapsed
        {
            get { return _wrappedStopwatch.Elapsed; }
        }

        public long ElapsedMilliseconds
        {
            get { return _wrappedStopwatch.ElapsedMilliseconds; }
        }

        public long ElapsedTicks
        {
            get { return _wrappedStopwatch.ElapsedTicks; }
        }

        public bool IsRunning
        {
            get { return _wrappedStopwatch.IsRunning; }
        }

        public SystemDiagnosticsStopwatch()
        {
            // A new stopwatch is not running and reports zero elapsed until Start is called.
            _wrappedStopwatch = new System.Diagnostics.Stopwatch();
        }

        public void Reset()
        {
            _wrappedStopwatch.Reset();
        }

        public void Restart()
        {
            // Elapsed time returns to zero and timing resumes, whether or not the stopwatch was
            // running before.
            Reset();
            Start();
        }

        public void Start()
        {
            _wrappedStopwatch.Start();
        }

        public void Stop()
        {
            _wrappedStopwatch.Stop();
        }
    }

    public class SystemDiagnosticsStopwatchFactory : IStopwatchFactory
    {
        public IStopwatch Make()
        {
            return new SystemDiagnosticsStopwatch();
        }

        public void Release(IStopwatch stopwatch)
        {
            //Nothing to do
        }
    }
}
