using System;
using System.Diagnostics;

namespace ValreTro.Timestamp.VallaraTimestampLib
{
    /// <summary>
    /// A steady clock for timestamps: Startup reads the system time once, after that the time
    /// moves on by a Stopwatch, so that changes to the system clock do not make timestamps jump.
    /// Before Startup and after Shutdown it gives the system time.
    /// </summary>
    public class NTPTimestamp
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private DateTime _startUtc;

        public void Startup()
        {
            _startUtc = DateTime.UtcNow;
            _stopwatch.Restart();
        }

        public void Shutdown()
        {
            _stopwatch.Reset();
        }

        public DateTime UtcNow
        {
            get { return _stopwatch.IsRunning ? _startUtc + _stopwatch.Elapsed : DateTime.UtcNow; }
        }
    }
}
