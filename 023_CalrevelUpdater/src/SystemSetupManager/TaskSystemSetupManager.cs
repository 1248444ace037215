/*
 * Runs setup tasks in two passes around write filter restarts. First each task is asked whether it
 * needs to run, and each one that does may change the write filter; if that leaves changes
 * pending, a restart is requested before any task runs. Then the chosen tasks run in their given
 * order, each restoring the filter after itself, and a final check restarts for any filter changes
 * made in that pass.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using FENVAVEL.Lang;
using Calrevel.Updater.AppStart;
using System.Diagnostics;
using Calrevel.Sys;

namespace Calrevel.Updater.SystemSetupManager
{
    public class TaskSystemSetupManager : ISystemSetupManager
    {
        readonly IWriteFilter _writeFilter;
        readonly IComputerRestarter _computerRestarter;
        readonly IEnumerable<ITask> _tasks;

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        /// <summary>
        /// Tasks keep the order given, which is the order for both checking and running.
        /// </summary>
        public TaskSystemSetupManager(IWriteFilter writeFilter, IComputerRestarter computerRestarter, params ITask[] tasks)
        {
            _writeFilter = writeFilter;
            _computerRestarter = computerRestarter;
            _tasks = tasks;
        }

        public void Setup()
        {
            var runTasks = new List<ITask>();
            Log("Running System Setup Tasks");

            foreach (var task in _tasks)
            {
                Log("Checking if task {0} needs to run.", task);
                if (task.DoesTaskNeedToRun())
                {
                    Log("Task {0} needs to run. Allowing it to disable write filter.", task);
                    task.DisableWriteFilter(_writeFilter);
                    runTasks.Add(task);
                }
            }

            // Checked before any RunTask, so no task runs while a filter change it asked for is
            // pending without a restart request.
            RestartIfNeeded();
            foreach (var runTask in runTasks)
            {
                Log("Running task: {0}", runTask);
                runTask.RunTask();
                Log("Allowing task {0} to enable the write filter (on next reboot)", runTask);
                runTask.EnableWriteFilter(_writeFilter);
            }
            // Covers filter changes made by EnableWriteFilter calls; with no pending changes,
            // Setup simply returns.
            RestartIfNeeded();
            Log("Finished running system setup tasks");
        }

        private void RestartIfNeeded()
        {
            if (_writeFilter.AreTherePendingChanges())
            {
                Log("Changes have been made to the write filter, restarting...");
                _computerRestarter.Restart();
            }
        }
    }

    
}
