/*
 * Exposes one parameterless event for entering the updating state.
 */
using System;

namespace Calrevel.Updater.SystemStateMonitor
{
    public interface IUpdatingStateEnteringSource
    {
        event Action EnteringUpdatingState;
    }
}
