/*
 * Exposes one parameterless event for entering the error state.
 */
using System;

namespace Calrevel.Updater.SystemStateMonitor
{
    public interface IErrorStateEnteringSource
    {
        event Action EnteredErrorState;
    }
}
