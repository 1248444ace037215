using System;
using System.Diagnostics;

namespace Calrevel.Common
{
    /// <summary>
    /// Provides microsecond intervals up to over a day thus avoiding Stopwatch's TimeSpan overflow errors.
    /// </summary>
    public class MicroStopwatch : Stopwatch
    {
        /// <summary>
        /// Microseconds per counter tick. For example, at a Frequency of 10,000,000 each tick is
        /// 0.1 microseconds.
        /// </summary>
        readonly double _microSecPerTick =
            1000000D / Stopwatch.Frequency;

        public MicroStopwatch()
        {
            // Without the high-resolution counter the tick rate is too coarse for microsecond
            // intervals, so construction fails.
            if (!Stopwatch.IsHighResolution)
            {
                throw new Exception("On this system the high-resolution " +
                                    "performance counter is not available");
            }
        }

        public long ElapsedMicroseconds
        {
            get
            {
                // The cast truncates any fraction of a microsecond.
                return (long)(ElapsedTicks * _microSecPerTick);
            }
        }
    }
}
