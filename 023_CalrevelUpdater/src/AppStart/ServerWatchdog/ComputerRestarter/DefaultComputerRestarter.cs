/*
 * Two decorators that can be stacked around a concrete IComputerRestarter. The first raises
 * EnteringRestartingState and then passes Restart or Shutdown through, so subscribers learn of the
 * change before the machine goes down. The second keeps a restart counter in the registry, which
 * lasts across reboots, and refuses to restart once the counter reaches its limit. The limiter
 * passes Shutdown straight through and does not count it.
 */
using System;
using Calrevel.Sys;
using System.Diagnostics;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ComputerRestarter
{
    public class RestartingStateEnteringSourceComputerRestarter : IComputerRestarter, SystemStateMonitor.IRestartingStateEnteringSource
    {
        public event Action EnteringRestartingState;

        private IComputerRestarter WrappedComputerRestarter { get; set; }

        public RestartingStateEnteringSourceComputerRestarter(IComputerRestarter wrappedComputerRestarter)
        {
            WrappedComputerRestarter = wrappedComputerRestarter;
        }

        public void Restart()
        {
            Raise(() => WrappedComputerRestarter.Restart());
        }

        public void Shutdown()
        {
            Raise(() => WrappedComputerRestarter.Shutdown());
        }

        /// <summary>
        /// Fires the event first and then runs the wrapped call. If a handler throws, the wrapped
        /// Restart or Shutdown does not run.
        /// </summary>
        private void Raise(Action action)
        {
            // The null check is needed because raising an event that has no subscribers would
            // throw NullReferenceException.
            if (EnteringRestartingState != null)
                EnteringRestartingState();
            action();
        }

    }

    public class RestartLimitingComputerRestarter : IComputerRestarter
    {
        private Registry.IZallaVexRegistry _zallaVexRegistry { get; set; }
        private IComputerRestarter _wrappedComputerRestarter { get; set; }
        private int _maxRestartCount { get; set; }

        public RestartLimitingComputerRestarter(Registry.IZallaVexRegistry zallaVexRegistry, IComputerRestarter wrappedComputerRestarter, int maxRestartCount)
        {
            _zallaVexRegistry = zallaVexRegistry;
            _wrappedComputerRestarter = wrappedComputerRestarter;
            _maxRestartCount = maxRestartCount;
        }

        /// <summary>
        /// Reads the stored count, treating a missing value as zero, adds one and writes it back
        /// before any restart is attempted.
        /// </summary>
        private void IncreaseRestartCount()
        {
            int restartCount = 0;
            if (_zallaVexRegistry.RestartCount.Exists())
                restartCount = _zallaVexRegistry.RestartCount.Read();
            restartCount++;
            _zallaVexRegistry.RestartCount.Write(restartCount);
            DefaultAppStart.Log(EventLogEntryType.Warning, String.Format("Restart Count: {0}",restartCount));
        }

        public void Restart()
        {
            IncreaseRestartCount();
            // The count rises before the check. With a limit of 3, the stored values 1 and 2 lead
            // to restarts, and the third call reaches 3 and throws instead. StandardUpdateRunner
            // sets the count back to zero when it finds an update.
            if (_zallaVexRegistry.RestartCount.Read() < _maxRestartCount)
                _wrappedComputerRestarter.Restart();
            else
            {
                DefaultAppStart.Log(EventLogEntryType.Error, "Restart limit reached, not restarting and throwing exception.");
                throw new Exception("Restart limit reached");
            }
        }

        public void Shutdown()
        {
            _wrappedComputerRestarter.Shutdown();
        }
    }
}
