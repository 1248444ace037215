/*
 * Wraps a native timer and a GCHandle in a disposable class; Dispose and ReleaseTimer both end in
 * Shutdown, which runs Module1.atr and delete on the native timer, frees the handle and clears the
 * trace queue pointer.
 */
using System;

namespace ValreTro.Timer.DorraTra
{
    public unsafe partial class Timer : IDisposable
    {
        private TraceQueueImpl* m_pTraceQueueImpl;
        private uint m_dueTimeInMilliseconds;
        private uint m_delayInMilliseconds;
        private System.Runtime.InteropServices.GCHandle m_handleOnTimer;
        private TimerImpl* m_pTimerImpl;

        private void ReleaseTimer()
        {
            Shutdown();
        }

        public void Shutdown()
        {
            TimerImpl* timerImpl;
            {
            TimerImpl* obj = m_pTimerImpl;
                // Nulling the field after deletion makes a repeated Shutdown skip this block
                // rather than delete the same object twice.
                if (obj != null)
                {
                    timerImpl = obj;
                    Module1.atr(timerImpl);
                    Module1.delete(timerImpl);
                    m_pTimerImpl = null;
                }
            }

            // GCHandle.Free throws on an unallocated handle, so this check lets Shutdown run more
            // than once.
            if (m_handleOnTimer.IsAllocated)
            {
                m_handleOnTimer.Free();
            }
            // Only the pointer is cleared; the queue itself is not released here.
            m_pTraceQueueImpl = null;
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // When disposing is false, nothing is released.
            if (disposing)
            {
                Shutdown();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
