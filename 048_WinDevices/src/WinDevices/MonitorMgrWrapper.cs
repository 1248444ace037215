/*
 * Wraps one native MonitorMgr: the constructor allocates and constructs it, the public methods
 * forward monitor count and resolution changes to Module1, and Dispose releases it, frees it and
 * nulls the pointer. A repeated Dispose finds null and does nothing.
 */
using System;

namespace WinDevices
{
    public class MonitorMgrWrapper : IDisposable
    {
        unsafe private MonitorMgr* monitorMgr = null;

        unsafe private void ReleaseUnmanagedResources()
        {
            MonitorMgr* p = monitorMgr;

            if(p != null)
            {
                // The native release must run before delete frees the memory it uses.
                Module1.MonitorMgr_Release(p);
                Module1.delete((void*)p);
                monitorMgr = null;
            }
        }

        unsafe public MonitorMgrWrapper()
        {
            // 32 bytes matches the declared size of MonitorMgr.
            MonitorMgr* p = (MonitorMgr*)Module1.@new(32ul);
            bool constructed = false;

            try
            {
                monitorMgr = (p != null) ? Module1.MonitorMgr_Construct(p) : null;
                constructed = true;
            }
            finally
            {
                // Frees the block only when MonitorMgr_Construct threw.
                if(!constructed)
                {
                    Module1.delete((void*)p);
                }
            }
        }

        unsafe public bool Initialize(int mode)
        {
            return Module1.MonitorMgr_Initialize(monitorMgr, mode);
        }

        unsafe public int GetNumberOfMonitors()
        {
            return Module1.MonitorMgr_GetNumberOfMonitors(monitorMgr);
        }

        /// <summary>
        /// The index and id are not checked here; the native call's status is returned unchanged.
        /// </summary>
        unsafe public int SetResolution(int monitorIndex, UInt16 resolutionId)
        {
            return Module1.MonitorMgr_SetResolution(monitorMgr, monitorIndex, resolutionId);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both branches release in the same way.
            if(disposing == true)
            {
                ReleaseUnmanagedResources();
            }
            else
            {
                ReleaseUnmanagedResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
