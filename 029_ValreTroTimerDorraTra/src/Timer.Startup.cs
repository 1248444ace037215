using System;
using System.Runtime.InteropServices;

namespace ValreTro.Timer.DorraTra
{
    /// <summary>
    /// The construction half of the timer: the callback (any delegate taking one bool,
    /// timerOrWaitFired) is held by a GCHandle while the native timer may call it, and Startup
    /// creates and starts the native timer.
    /// </summary>
    public unsafe partial class Timer
    {
        public Timer(IntPtr pTraceQueueImpl, uint dueTimeInMilliseconds, uint delayInMilliseconds, Delegate onTimer)
        {
            m_pTraceQueueImpl = (TraceQueueImpl*)pTraceQueueImpl.ToPointer();
            m_dueTimeInMilliseconds = dueTimeInMilliseconds;
            m_delayInMilliseconds = delayInMilliseconds;
            m_handleOnTimer = GCHandle.Alloc(onTimer);
        }

        /// <summary>
        /// Starts the periodic callbacks; false if the timer already runs or was shut down.
        /// </summary>
        public bool Startup()
        {
            if (m_pTimerImpl != null || !m_handleOnTimer.IsAllocated)
            {
                return false;
            }
            m_pTimerImpl = TimerImpl.Create(m_pTraceQueueImpl, m_dueTimeInMilliseconds, m_delayInMilliseconds, GCHandle.ToIntPtr(m_handleOnTimer));
            return m_pTimerImpl->Start();
        }
    }
}
