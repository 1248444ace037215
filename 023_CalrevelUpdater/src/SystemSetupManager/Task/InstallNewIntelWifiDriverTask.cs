/*
 * Updates a wireless driver when any of three known driver files exists in System32\drivers,
 * taking their presence as a sign that the adapter is installed. It runs the packaged installer
 * when the main .sys file is missing or when its file version string differs from the target
 * version. The write filter is switched off before the run and back on after it.
 */
using FENVAVEL.Lang;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.SystemSetupManager.Task
{
    class InstallNewIntelWifiDriverTask : ITask
    {
        readonly IConsoleRunner _consoleRunner;
        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        string _folder;
        readonly List<string> _intelFiles;
        
        readonly string _installFile = "Wireless_17.13.11_e164.exe";
        /// <summary>
        /// Ends with a backslash because GetFullPathOfFileInDriverFolder joins by plain
        /// concatenation.
        /// </summary>
        readonly string _driverFolder = @"C:\windows\system32\drivers\";
        readonly string _targetFile = "netwbw02.sys";
        /// <summary>
        /// Compared as an exact string against FileVersionInfo.FileVersion of the main driver file.
        /// </summary>
        readonly string _targetVersion = "17.13.11.5";




        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        public InstallNewIntelWifiDriverTask(IConsoleRunner consoleRunner, string folder)
        {
            _folder = folder;
            _consoleRunner = consoleRunner;
            // The main file comes first in the list; the other two count only for the presence
            // check.
            _intelFiles = new List<string>();
            _intelFiles.Add(_targetFile);
            _intelFiles.Add("netwew02.sys");
            _intelFiles.Add("netwfw02.dat");
        }

        /// <summary>
        /// Three outcomes: no file present, skip; others present but the main file missing, run;
        /// main file present, run only if its version differs. Example: only netwew02.sys present
        /// gives true.
        /// </summary>
        public bool DoesTaskNeedToRun()
        {
            if (!AreThereAnyIntelFiles())
                return false;
            if (!DoesIntelFileExist(_targetFile))
            {
                Log("Target Intel wifi driver file doesn't exist. Update needed.");
                return true;
            }
            return DoesIntelDriverNeedToBeUpdated();
        }

        private bool DoesIntelDriverNeedToBeUpdated()
        {
            var targetFullpath = GetFullPathOfFileInDriverFolder(_targetFile);
            // A file without a version resource gives a null FileVersion, which is not equal to
            // the target, so the update runs.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(targetFullpath);

            var intelFileVersion = myFileVersionInfo.FileVersion;
            Log("Existing Intel wifi driver version: '{0}'. Target version: '{1}'", intelFileVersion, _targetVersion);
            var needsUpdate = intelFileVersion != _targetVersion;
            if (!needsUpdate)
            {
                Log("Intel Wifi driver versions match, not installing.");
            }
            return needsUpdate;
        }

        /// <summary>
        /// Stops at the first existing file; logs and returns false when none exist.
        /// </summary>
        private bool AreThereAnyIntelFiles()
        {
            var doesAnyExist = false;
            foreach (var intelFile in _intelFiles)
            {
                if (DoesIntelFileExist(intelFile))
                {
                    doesAnyExist = true;
                    break;
                }
            }
            if (!doesAnyExist)
            {
                Log("No Intel wifi driver files found. Assuming that there is no intel wifi card. Not updating driver.");
                return false;
            }
            return true;
        }

        private bool DoesIntelFileExist(string intelFile)
        {
            return File.Exists(GetFullPathOfFileInDriverFolder(intelFile));
        }

        private string GetFullPathOfFileInDriverFolder(string intelFile)
        {
            return string.Format("{0}{1}", _driverFolder, intelFile);
        }

        public void DisableWriteFilter(IWriteFilter writeFilter)
        {
            if (!writeFilter.IsWriteFilterEnabled())
                return;

            writeFilter.DisableWriteFilter();
        }

        public void RunTask()
        {
            // Runs the installer without arguments and logs its output.
            var result = _consoleRunner.Run(Path.Combine(_folder, _installFile));
            Log(result);
        }

        public void EnableWriteFilter(IWriteFilter writeFilter)
        {
            if (writeFilter.IsWriteFilterEnabled())
                return;
            writeFilter.EnableWriteFilter();
        }
    }
}
