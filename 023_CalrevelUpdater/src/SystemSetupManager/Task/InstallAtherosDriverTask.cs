/*
 * Installs a packaged wireless driver only when a matching device is present and its installed
 * driver version differs from the version text shipped beside the installer. Detection uses a
 * PowerShell WMI query of signed drivers. Installing turns the whole write filter off, runs the
 * packaged executable and turns the filter back on.
 */
using FENVAVEL.Lang;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Calrevel.Sys;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.SystemSetupManager.Task
{
    public class InstallAtherosDriverTask : ITask
    {
        readonly IFileIO _fileIo;
        readonly IConsoleRunner _consoleRunner;
        readonly IPowershell _powershell;
        readonly string _folder;

        const string InstallerFile = "AtherosInstall.exe";
        const string DriverVersionFile = "AtherosDriverVersion.txt";

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        public InstallAtherosDriverTask(IFileIO fileIo, IConsoleRunner consoleRunner, IPowershell powershell, string folder)
        {
            _fileIo = fileIo;
            _consoleRunner = consoleRunner;
            _powershell = powershell;
            _folder = folder;
        }

        public bool DoesTaskNeedToRun()
        {
            // Prints the DriverVersion of each signed driver whose device name matches the
            // pattern. Empty or whitespace output means no such device, so the task is skipped
            // rather than run.
            var installedDriverVersion = _powershell.Run("get-wmiobject win32_pnpsigneddriver | where {$_.DeviceName -match \"Atheros AR938x\"} | % {$_.DriverVersion}");
            if (string.IsNullOrWhiteSpace(installedDriverVersion))
            {
                Log("Atheros device not found. Not installing driver.");
                return false;
            }
            // Both sides are trimmed before the exact string compare, so trailing newlines do not
            // force a reinstall. If two devices match, the output has two lines and will not equal
            // the single packaged version.
            installedDriverVersion = installedDriverVersion.Trim();
            var packagedVersion = _fileIo.Read(Path.Combine(_folder, DriverVersionFile)).Trim();
            Log("Packaged version: '{0}' Installed Version: '{1}'", packagedVersion, installedDriverVersion);

            return packagedVersion != installedDriverVersion;
        }

        /// <summary>
        /// Disables the whole filter only if it is enabled; the change is recorded as pending,
        /// which makes the manager restart before RunTask.
        /// </summary>
        public void DisableWriteFilter(IWriteFilter writeFilter)
        {
            if (!writeFilter.IsWriteFilterEnabled())
                return;
            writeFilter.DisableWriteFilter();
        }

        public void RunTask()
        {
            Log("Installing Atheros driver");
            var installFile = Path.Combine(_folder, InstallerFile);
            // Runs with no arguments and the package folder as working directory; the installer's
            // console output is logged.
            Log(_consoleRunner.Run(installFile, null, psi=> { psi.WorkingDirectory = _folder; }));
        }

        /// <summary>
        /// Called after RunTask; re-enables the filter only if it reports disabled.
        /// </summary>
        public void EnableWriteFilter(IWriteFilter writeFilter)
        {
            if (writeFilter.IsWriteFilterEnabled())
                return;
            writeFilter.EnableWriteFilter();
        }
    }
}
