/*
 * Exposes one parameterless event for entering the restarting state.
 */
using System;

namespace Calrevel.Updater.SystemStateMonitor
{
    public interface IRestartingStateEnteringSource
    {
        event Action EnteringRestartingState;
    }
}
