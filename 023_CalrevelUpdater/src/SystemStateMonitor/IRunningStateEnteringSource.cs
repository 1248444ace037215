/*
 * Raises EnteredRunningState; DefaultServerRunner fires it once its server process is launched or
 * found.
 */
using System;

namespace Calrevel.Updater.SystemStateMonitor
{
    public interface IRunningStateEnteringSource
    {
        event Action EnteredRunningState;
    }
}
