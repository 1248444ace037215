/*
 * Reports the current SystemState, and StateChanged carries a SystemState value; the enum lists
 * five states.
 */
using System;

namespace Calrevel.Updater
{
    public interface ISystemStateMonitor
    {
        event Action<SystemState> StateChanged;
        SystemState GetCurrentState();
    }

    public enum SystemState
    {
        Loading,
        Updating,
        Restarting,
        Running,
        Error
    }
}
