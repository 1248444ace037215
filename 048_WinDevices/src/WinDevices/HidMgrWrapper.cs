/*
 * Owns one native HidMgr, which the constructor allocates with Module1.@new and builds with
 * HidMgr_Construct. Touch-screen queries and resets go to Module1 through that pointer. Dispose
 * releases the touch screens, frees the memory and nulls the pointer, so any later call passes
 * null.
 */
using System;

namespace WinDevices
{
    public class HidMgrWrapper: IDisposable
    {
        /// <summary>
        /// Null before construction and after release, so the release step frees at most once.
        /// </summary>
        unsafe private HidMgr* hidMgr = null;

        unsafe private void ReleaseUnmanagedResources()
        {
            HidMgr* p = hidMgr;

            if(p != null)
            {
                // Release runs before delete, while the native object's memory is still valid.
                Module1.HidMgr_ReleaseTouchScreens(p);
                Module1.delete((void*)p);
                hidMgr = null;
            }
        }

        unsafe public HidMgrWrapper()
        {
            // 40 bytes matches the declared size of HidMgr.
            HidMgr* p = (HidMgr*)Module1.@new(40ul);
            bool constructed = false;

            try
            {
                hidMgr = (p != null) ? Module1.HidMgr_Construct(p) : null;
                constructed = true;
            }
            finally
            {
                // If HidMgr_Construct throws, this frees the raw block and lets the exception
                // propagate.
                if(!constructed)
                {
                    Module1.delete((void*)p);
                }
            }
        }

        unsafe public bool Initialize(int mode)
        {
            return Module1.HidMgr_Initialize(hidMgr, mode);
        }

        unsafe public int GetNumberOfTouchScreens()
        {
            return Module1.HidMgr_GetNumberOfTouchScreens(hidMgr);
        }

        unsafe public void ResetTouchScreens()
        {
            Module1.HidMgr_ResetTouchScreens(hidMgr);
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
            System.GC.SuppressFinalize(this);
        }
    }
}
