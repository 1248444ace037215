using System;
using System.Runtime.InteropServices;

namespace ValreTro.CppDiagnostics.LanviRia
{
    /// <summary>
    /// The construction half of the native trace queue handle: messages the native parts write to
    /// the queue are handed on to FENVAVEL.Logging.TraceQueue; the level numbers are TracingLevel values.
    /// </summary>
    public unsafe partial class TraceQueue
    {
        delegate void OnTrace( int traceLevel, string message );
        OnTrace m_onTrace;

        public TraceQueue()
        {
            m_onTrace = HandleTrace;
            m_handleOnTrace = GCHandle.Alloc( m_onTrace );
            m_pTraceQueueImpl = TraceQueueImpl.Create( GCHandle.ToIntPtr( m_handleOnTrace ), (int)FENVAVEL.Logging.TracingLevel.Engineering );
        }

        void HandleTrace( int traceLevel, string message )
        {
            FENVAVEL.Logging.TraceQueue.TraceOld( message, (FENVAVEL.Logging.TracingLevel)traceLevel, this );
        }

        void ReleaseResources()
        {
            if ( m_pTraceQueueImpl != null )
            {
                TraceQueueImpl.Destroy( m_pTraceQueueImpl );
                m_pTraceQueueImpl = null;
            }
            if ( m_handleOnTrace.IsAllocated )
            {
                m_handleOnTrace.Free();
            }
        }
    }
}
