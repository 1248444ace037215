/*
 * Runs the supervised server in a loop, and before each run applies any pending update and the
 * system setup. Failures in those two steps are logged and swallowed so the server still starts.
 * The server's exit code then decides whether to loop again, exit, shut the computer down or
 * restart it.
 */
using System;
using System.Diagnostics;
using Calrevel.Registry;
using Calrevel.Sys;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner;

namespace Calrevel.Updater.AppStart.ServerWatchdog
{
    public class DefaultServerWatchdog : IServerWatchdog
    {
        private readonly IServerRunner _serverRunner;
        private readonly IComputerRestarter _computerRestarter;
        private readonly IUpdateRunner _updateRunner;
        private readonly ISystemSetupManager _systemSetupManager;

        public DefaultServerWatchdog(IServerRunner serverRunner, IComputerRestarter computerRestarter, IUpdateRunner updateRunner, ISystemSetupManager systemSetupManager)
        {
            _serverRunner = serverRunner;
            _computerRestarter = computerRestarter;
            _updateRunner = updateRunner;
            _systemSetupManager = systemSetupManager;
        }

        public ExitCodes Run()
        {
            int iteration = 1;
            ExitCodes exitCode;
            do
            {
                DefaultAppStart.Log(EventLogEntryType.Information, "Main loop starting iteration {0}", iteration++);
                UpdateIfAvaliable();
                SetupSystem();
                exitCode = _serverRunner.Run();
                DefaultAppStart.Log(EventLogEntryType.Information, "Main loop exited with exit code {0}", exitCode);
            }
            while (!ShouldExit(exitCode));
            return exitCode;
        }

        /// <summary>
        /// Errors from the update are caught here, so a bad package does not end the loop or keep
        /// the server from starting.
        /// </summary>
        private void UpdateIfAvaliable()
        {
            try
            {
                _updateRunner.UpdateIfAvaliable();
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(ex, "Exceptoin while updating");
            }
        }

        private void SetupSystem()
        {
            try
            {
                _systemSetupManager.Setup();
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(ex, "Error running System Setup Manager");
            }
        }

        /// <summary>
        /// RestartApplication loops again without touching the computer. ShutdownApplication shuts
        /// the computer down, and ExitApplication just ends the loop. Any other code falls through
        /// to a computer restart, after which the loop ends and that code is returned. If the
        /// restarter throws, for example at its restart limit, the exception leaves Run.
        /// </summary>
        private bool ShouldExit(ExitCodes exitCode)
        {
            switch (exitCode)
            {
                case ExitCodes.ShutdownApplication:
                    _computerRestarter.Shutdown();
                    return true;
                case ExitCodes.ExitApplication:
                    return true;
                case ExitCodes.RestartApplication:
                    return false;
            }
            _computerRestarter.Restart();
            return true;
        }
    }
}
