/*
 * Holds a pointer to a native context and an optional trace queue pointer. Shutdown releases the
 * native context at most once, and both Dispose overloads and Destroy route to it.
 */
using System;
using System.Runtime.InteropServices;

namespace ValreTro.Crypto.TalreDor
{
    public partial class AESCM128HMACSHA80Context : IDisposable
    {
        private unsafe AESCM128HMACSHA80ContextImpl* m_pAESCM128HMACSHA80ContextImpl;
        /// <summary>
        /// Stays null unless the constructor receives a non-null pointer.
        /// </summary>
        private unsafe TraceQueueImpl* m_pTraceQueueImpl;

        public unsafe AESCM128HMACSHA80Context(IntPtr pTraceQueueImpl)
        {
            if (pTraceQueueImpl.ToPointer() != (void*)null)
            {
                this.m_pTraceQueueImpl = (TraceQueueImpl*)pTraceQueueImpl.ToPointer();
            }
        }

        private void Destroy()
        {
            this.Shutdown();
        }

        public unsafe void Shutdown()
        {
            AESCM128HMACSHA80ContextImpl* aESCM128HMACSHA80ContextImpl = this.m_pAESCM128HMACSHA80ContextImpl;
            if (aESCM128HMACSHA80ContextImpl != (AESCM128HMACSHA80ContextImpl*)null)
            {
                // The field is cleared before the native calls, so any later Shutdown or Dispose
                // finds null and does nothing.
                this.m_pAESCM128HMACSHA80ContextImpl = null;
                AESCM128HMACSHA80ContextImpl* impl = aESCM128HMACSHA80ContextImpl;
                Module1.anf(impl);
                // Module1.anf runs on the context before its memory is deleted.
                Module1.delete((void*)impl);
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing false, nothing is released.
            if (disposing)
            {
                this.Shutdown();
                return;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
