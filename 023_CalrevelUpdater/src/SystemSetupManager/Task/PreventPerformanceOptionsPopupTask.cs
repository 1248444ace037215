/*
 * Renames a System32 executable so it can no longer be launched under its usual name. The task
 * needs to run as long as the original file exists. RunTask stops running copies, takes ownership,
 * grants full control to a local account and moves the file, with the write filter off meanwhile.
 */
using FENVAVEL.Lang;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.SystemSetupManager.Task
{
    class PreventPerformanceOptionsPopupTask : ITask
    {
        readonly IConsoleRunner _consoleRunner;

        const string TargetFileRoot = "SystemPropertiesPerformance";
        const string TargetFolder = @"C:\Windows\System32\";

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        public PreventPerformanceOptionsPopupTask(IConsoleRunner consoleRunner)
        {
            _consoleRunner = consoleRunner;
        }

        public bool DoesTaskNeedToRun()
        {
            return File.Exists(GetTargetFile());
        }

        /// <summary>
        /// No suffix gives C:\Windows\System32\SystemPropertiesPerformance.exe; "Old" gives
        /// C:\Windows\System32\SystemPropertiesPerformanceOld.exe.
        /// </summary>
        private string GetTargetFile(string suffix = "")
        {
            return string.Format(@"{0}{1}{2}.exe", TargetFolder, TargetFileRoot, suffix);
        }

        public void DisableWriteFilter(IWriteFilter writeFilter)
        {
            if (writeFilter.IsWriteFilterEnabled())
                writeFilter.DisableWriteFilter();
        }

        public void RunTask()
        {
            // Running copies are killed first so the executable is not in use when it is moved.
            foreach (var process in Process.GetProcessesByName(TargetFileRoot))
            {
                Log("Killing process '{0}'", process.ProcessName);
                process.Kill();
            }

            Log("Taking ownership");
            // Ownership and full control are set before the move; cacls /e edits the existing
            // access list instead of replacing it.
            Log(_consoleRunner.Run("takeown", string.Format("/F {0}", GetTargetFile())));
            Log("Setting permissions");
            Log(_consoleRunner.Run("cacls", string.Format("{0} /e /p Phoenix:F", GetTargetFile())));
            Log("Moving");
            // After the move DoesTaskNeedToRun returns false. If the Old file already exists,
            // File.Move throws IOException.
            File.Move(GetTargetFile(), GetTargetFile("Old"));
        }
        
        public void EnableWriteFilter(IWriteFilter writeFilter)
        {
            if (!writeFilter.IsWriteFilterEnabled())
                writeFilter.EnableWriteFilter();
        }

        
    }
}
