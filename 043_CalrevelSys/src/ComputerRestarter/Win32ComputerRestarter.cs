using System;
using System.Runtime.InteropServices;

namespace Calrevel.Sys.ComputerRestarter
{
    /// <summary>
    /// Enables SeShutdownPrivilege on this process's token, then calls ExitWindowsEx. Without the
    /// privilege, ExitWindowsEx fails.
    /// </summary>
    public class Win32ComputerRestarter : ComputerRestarterBase
    {
        #region Permission Related Declarations

        // Constants used for process privilege adjustment
        private const int      SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int      TOKEN_QUERY          = 0x00000008;
        private const int      TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const String   SE_SHUTDOWN_NAME        = "SeShutdownPrivilege";

        // Data type used for passing privilege data to API calls 
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int           Count;
            /// <summary>
            /// Pack = 1 sets this layout: a count of 1, then the LUID, then the attributes, with no
            /// padding, matching a single-entry privilege list.
            /// </summary>
            public long          Luid;         // Locally unique identifier
            public int           Attr;
        }

        #endregion

        #region Constants

        // Constants for restart flags  
        const int EWX_REBOOT     = 0x00000002;
        const int EWX_POWEROFF   = 0x00000008;
        const int EWX_FORCEIFHUNG = 0x00000010;

        #endregion

        #region DLL Calls

        // Get the process handle
        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        // Open the permissions token
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(
                 IntPtr                   h,
                 int                      acc,
                 ref IntPtr               phtok);

        // Get the LUID 
        [DllImport("advapi32.dll", SetLastError=true)]
        private static extern bool LookupPrivilegeValue(
              string                      host,
              string                      name,
              ref long                    pluid);

        // Adjust the privilges of the process
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool AdjustTokenPrivileges(
                 IntPtr                  htok,
                 bool                    disall,
                 ref TokPriv1Luid        newst,
                 int                     len,
                 IntPtr                  prev,
                 IntPtr                  relen);

        // Called to restart the computer
        [DllImport("user32.dll", ExactSpelling=true, SetLastError=true)]
        private static extern bool ExitWindowsEx(
                int                      flg,
                int                      rea);

        protected override void StartRestart()
        {
            // EWX_FORCEIFHUNG ends applications that do not respond, so a hung program cannot stop
            // the reboot.
            ExitWindows(EWX_FORCEIFHUNG | EWX_REBOOT); // soft reset
        }

        protected override void StartShutdown()
        {
            ExitWindows(EWX_FORCEIFHUNG | EWX_POWEROFF); // shutdown
        }

        #endregion

        #region Exit Windows

        // Helper method to make the system exit windows with the given shutdown flag settings
        private void ExitWindows(int shutdownFlags)
        {
            // Get the current process handle
            IntPtr hProc                = GetCurrentProcess();
            // Return values and last errors from these calls are never checked. If any step fails,
            // ExitWindowsEx simply does not restart, and the caller still blocks in Block.
            TokPriv1Luid tokenPriv;
            IntPtr hToken               = new IntPtr(0);

            // Get the access token for this process
            OpenProcessToken(hProc, (TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY), ref hToken);

            tokenPriv.Count             = 1;
            tokenPriv.Luid              = 0;
            tokenPriv.Attr              = SE_PRIVILEGE_ENABLED;
            // A null host means the privilege is looked up on the local system.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tokenPriv.Luid);

            // Adjust security privileges
            AdjustTokenPrivileges(hToken, false, ref tokenPriv, 0, IntPtr.Zero,
                IntPtr.Zero);

            // Reboot or shudown according to parameter
            ExitWindowsEx(shutdownFlags, 0);
        }

        #endregion
    }
}
