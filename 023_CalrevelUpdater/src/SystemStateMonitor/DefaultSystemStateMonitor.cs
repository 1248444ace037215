/*
 * Merges four separate event sources into one current state and one StateChanged event. Each
 * source's event maps to a fixed SystemState, which becomes the current state and is passed on to
 * subscribers.
 */
using System;

namespace Calrevel.Updater.SystemStateMonitor
{
    public class DefaultSystemStateMonitor : ISystemStateMonitor
    {
        public event Action<SystemState> StateChanged;

        private SystemState CurrentState { get; set; }

        public DefaultSystemStateMonitor(IErrorStateEnteringSource errorSource,
            IRunningStateEnteringSource runningSource,
            IRestartingStateEnteringSource restartingSource,
            IUpdatingStateEnteringSource updatingSource)
        {
            // These handlers stay attached for the monitor's lifetime and are never removed.
            // Whichever event fires last sets the state.
            errorSource.EnteredErrorState += () => { OnStateChanged(SystemState.Error); };
            runningSource.EnteredRunningState += () => { OnStateChanged(SystemState.Running); };
            restartingSource.EnteringRestartingState += () => { OnStateChanged(SystemState.Restarting); };
            updatingSource.EnteringUpdatingState += () => { OnStateChanged(SystemState.Updating); };

            // Loading is reported until the first source event arrives.
            CurrentState = SystemState.Loading;
        }

        private void OnStateChanged(SystemState state)
        {
            CurrentState = state;

            if (StateChanged != null)
            {
                StateChanged(state);
            }
        }

        public SystemState GetCurrentState()
        {
            return CurrentState;
        }
    }
}
