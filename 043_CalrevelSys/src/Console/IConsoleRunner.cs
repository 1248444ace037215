/*
 * Runs an executable with optional arguments and start-info tweaks, either synchronously returning
 * a string or asynchronously returning an IProcess with output, error and exit callbacks.
 */
using System;
using System.Diagnostics;
using Calrevel.Sys.Processes;

namespace Calrevel.Sys.Console
{ 
    public interface IConsoleRunner
    {
        string Run(string fullExe, string args = null, Action<ProcessStartInfo> customProcessConfig = null);
        IProcess RunAsync(string fullExe, string args = null,
            Action<ProcessStartInfo> customProcessConfig = null,
            Action<string> standardOutputCallback = null, 
            Action<string> errorOutputCallback = null, 
            Action<int> exitedCallback = null);
    }
}
