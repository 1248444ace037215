/*
 * When an update archive is present, StandardUpdateRunner announces it through
 * EnteringUpdatingState and resets the persisted restart counter. It then opens the write filter
 * and runs the updater, and afterwards closes the filter again and restarts the computer. The
 * restart in the finally block runs after a successful update, after Update returns false, and
 * after an exception. An exception is logged and rethrown once the finally block has run.
 */
using System;
using System.Diagnostics;
using Calrevel.Logging;
using Calrevel.Registry;
using Calrevel.Sys;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater.FileHelper;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.WriteFilterManager;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner
{
    /// <summary>
    /// Checks for updates and runs them if needed
    /// </summary>
    public interface IUpdateRunner
    {
        event Action EnteringUpdatingState;
        void UpdateIfAvaliable();
    }

    /// <summary>
    /// Part of the default implementation of the interface with the goal of decoupling from AppUpdater
    /// </summary>
    public interface IAppUpdater
    {
        bool IsUpdateAvail();
        void ClearFilesFromNewUpdateFolder();
        bool Update();
    }

    /// <summary>
    /// Runs updates and can restart the computer
    /// </summary>
    public class StandardUpdateRunner : IUpdateRunner, SystemStateMonitor.IUpdatingStateEnteringSource
    {
        private readonly IAppUpdater _updater;
        private readonly IComputerRestarter _computerRestarter;
        private readonly IZallaVexRegistry _calrevelSysRegistry;
        private readonly IWriteFilterManager _writeFilter;
        private ISettings _settings;

        public event Action EnteringUpdatingState;

        public static void Log(EventLogEntryType messageType, string sourceMessage, params object[] args)
        {
            DefaultAppStart.Log(messageType, sourceMessage, args);
        }

        public static void Log(Exception ex, string sourceMessage, params object[] args)
        {
            DefaultAppStart.Log(ex, sourceMessage, args);
        }

        public StandardUpdateRunner(ISettings settings, IAppUpdater updater, IComputerRestarter computerRestarter, IZallaVexRegistry zallaVexRegistry, IWriteFilterManager writeFilter)
            : base()
        {
            _settings = settings;
            _updater = updater;
            _computerRestarter = computerRestarter;
            _calrevelSysRegistry = zallaVexRegistry;
            _writeFilter = writeFilter;
        }

        public void UpdateIfAvaliable()
        {
            Log(EventLogEntryType.Information, "Checking for Updates");
            if (!_updater.IsUpdateAvail()) return;
            Log(EventLogEntryType.Information, "Update Found.");

            RaiseEnteringUpdateStateEvent();
            // Zeroing the count gives RestartLimitingComputerRestarter a fresh allowance, so
            // earlier restarts do not cause the restart that ends this update to be refused. A
            // failed write is only logged.
            ResetRestartCount();

            RunUpdater();
        }

        private void RaiseEnteringUpdateStateEvent()
        {
            // Checked for null because raising an event with no subscribers would throw
            // NullReferenceException.
            if (this.EnteringUpdatingState != null)
                this.EnteringUpdatingState();
        }

        private void ResetRestartCount()
        {
            try
            {
                Log(EventLogEntryType.Information, "Resetting restart count.");
                _calrevelSysRegistry.RestartCount.Write(0);
            }
            catch (Exception ex)
            {
                Log(ex, "Failed to reset Restart count.");
            }
        }

        private void RunUpdater()
        {
            try
            {
                // UnprotectFolders may itself call the restarter to apply new exclusions. If it
                // throws, Update is skipped but the finally block still runs.
                _writeFilter.UnprotectFolders();
                // Its true or false result is not examined; either way the finally block cleans up
                // and restarts.
                _updater.Update();
            }
            catch (Exception ex)
            {
                Log(ex, "Error running update");
                throw;
            }
            finally
            {
                try
                {
                    // Clearing has its own try so that a failure there cannot prevent
                    // re-protecting the folders and the restart.
                    _updater.ClearFilesFromNewUpdateFolder();
                }
                catch (Exception ex)
                {
                    Log(ex, "Error clearing update folder: {0}\r\n{1}", ex, ex.StackTrace);
                }
                _writeFilter.ProtectFolders();

                _computerRestarter.Restart();
            }
        }
    }
}
