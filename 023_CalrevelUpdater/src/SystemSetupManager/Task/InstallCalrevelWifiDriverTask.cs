/*
 * Reinstalls a packaged network filter driver when its .sys file differs from the copy in
 * System32\drivers. RunTask adds the packaged certificate to the trusted publishers, then
 * uninstalls and reinstalls the driver with the packaged installer. The write filter is switched
 * off beforehand and back on afterwards.
 */
using FENVAVEL.Lang;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.SystemSetupManager.Task
{
    public class InstallCalrevelWifiDriverTask : ITask
    {
        readonly IFileComparer _fileComparer;
        readonly IConsoleRunner _consoleRunner;
        readonly string _folder;

        const string _installer = "VSFinstall.exe";
        const string _driver = "ZallaVexsFilter.sys";
        const string _certificate = "ZallaVexsFilter.cer";

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        public InstallCalrevelWifiDriverTask(IFileComparer fileComparer, IConsoleRunner consoleRunner, string folder)
        {
            _fileComparer = fileComparer;
            _consoleRunner = consoleRunner;
            _folder = folder;
        }

        public bool DoesTaskNeedToRun()
        {
            var sourcefile = GetWithFolder(_driver);
            // Fixed install location. With BytewiseFileComparer a missing installed file counts as
            // different, so a machine without the driver gets it installed.
            var targetPath = Path.Combine(@"C:\", @"Windows", @"System32", @"drivers", _driver);
            Log("Comparing '{0}' to '{1}'", sourcefile, targetPath);
            if (_fileComparer.AreFilesSame(sourcefile, targetPath))
            {
                Log("The current calrevel driver and the packaged driver are the same, so no update performed.");
                return false;
            }
            Log("The packaged wifi driver is different than the installed driver, update needed.");
            return true;
        }

        public void DisableWriteFilter(IWriteFilter writeFilter)
        {
            if (!writeFilter.IsWriteFilterEnabled())
                return;
            Log("The write filter is enabled. Turning it off.");
            writeFilter.DisableWriteFilter();
        }

        public void EnableWriteFilter(IWriteFilter writeFilter)
        {
            if (writeFilter.IsWriteFilterEnabled())
                return;
            Log("Turning write filter back on");
            writeFilter.EnableWriteFilter();
        }

        public void RunTask()
        {
            Log("Installing calrevel wifi certificate");
            // certutil -addstore puts the certificate in the TrustedPublisher store before the
            // installer runs; -f forces the add even if it is already present.
            Log(_consoleRunner.Run("certutil.exe", string.Format("-f -addstore TrustedPublisher {0}", GetWithFolder(_certificate))));
            // Uninstall runs before install, so an existing driver is removed and the packaged one
            // installed in its place.
            RunInstaller(false);
            RunInstaller(true);
        }

        /// <summary>
        /// false passes /Uninstall and true passes /Install to the installer.
        /// </summary>
        private void RunInstaller(bool install)
        {
            var action = install ? "Install" : "Uninstall";
            Log("{0} calrevel wifi driver", action);
            Log(_consoleRunner.Run(GetWithFolder(_installer), string.Format("/{0}", action)));
        }

        private string GetWithFolder(string file)
        {
            return Path.Combine(_folder, file);
        }
    }
}
