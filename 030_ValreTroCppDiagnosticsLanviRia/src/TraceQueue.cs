/*
 * Wraps a pointer to a native TraceQueueImpl, passing trace-level changes to it and exposing it as
 * an IntPtr, with disposal calling ReleaseResources.
 */
using System;
using System.Runtime.InteropServices;

namespace ValreTro.CppDiagnostics.LanviRia
{
    public unsafe partial class TraceQueue : IDisposable
    {
        GCHandle m_handleOnTrace;
        TraceQueueImpl *m_pTraceQueueImpl;

        public void TraceLevelChanged( int traceLevelInt )
        {
            // When no native queue is attached, the new level is ignored.
            if ( m_pTraceQueueImpl != null )
            {
                m_pTraceQueueImpl->SetTraceLevel( traceLevelInt );
            }
        }

        public IntPtr GetImpl()
        {
            // Returns IntPtr.Zero when the pointer is null.
            return (IntPtr)m_pTraceQueueImpl;
        }

        protected virtual void Dispose( [MarshalAs( UnmanagedType.U1 )] bool disposing )
        {
            // A false argument releases nothing.
            if ( disposing )
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }
    }
}
