/*
 * Starts and stops one managed external process with optional output callbacks, start-info
 * customization, a process name, and restart on unexpected exit enabled by default; diagnostics
 * are reported through the Log and LogEx events.
 */
using System;
using System.Diagnostics;
using Calrevel.Sys.Processes;

namespace Calrevel.Sys
{
    public interface IProcessManager
    {
        event Action<string> Log;
        event Action<Exception, string> LogEx;

        void Start(string exeToRun,
            string args = null,
            Action<string> standardOutputCallback = null,
            Action<string> errorOutputCallback = null,
            Action<ProcessStartInfo> customProcessConfig = null,
            string processName = null,
            bool restartOnUnexpectedExit = true,
            Action<int, bool> processExited = null);

        void Stop(bool forceCleanup = true);
        IProcess GetCurrentProcess();
    }
}
