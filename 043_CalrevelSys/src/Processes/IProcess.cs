/*
 * Wraps a running process: exit code, kill, waiting, and a Finished event carrying an int.
 */
using System;

namespace Calrevel.Sys.Processes
{
    public interface IProcess
    {
        event Action<int> Finished;

        int ExitCode { get; }
        void Kill();
        void WaitForExit();
        bool WaitForExit(int milliseconds);
    }
}
