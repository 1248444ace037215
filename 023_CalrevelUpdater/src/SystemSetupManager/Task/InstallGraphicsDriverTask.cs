/*
 * Installs a packaged display driver when the installed graphics driver version reported by WMI
 * differs from the version file in the package folder. RunTask unpacks the driver zip into a fixed
 * temp folder and runs its setup silently, with the write filter off for the duration.
 */
using FENVAVEL.Lang;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Calrevel.Sys;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.SystemSetupManager.Task
{
    public class InstallGraphicsDriverTask : ITask
    {
        readonly IPowershell _powershell;
        readonly IConsoleRunner _consoleRunner;
        readonly IFileIO _fileIo;
        readonly string _localFolder;

        const string VersionFile = "graphics_driver_version.txt";
        const string GraphicsZipFile = "graphics_driver.zip";
        const string TempFolder = @"C:\temp\graphics";
        const string SetupFile = "Setup.exe";

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        public InstallGraphicsDriverTask(IPowershell powershell, IConsoleRunner consoleRunner, IFileIO fileIo, string localFolder)
        {
            _powershell = powershell;
            _consoleRunner = consoleRunner;
            _fileIo = fileIo;
            _localFolder = localFolder;
        }

        public bool DoesTaskNeedToRun()
        {
            // Lists DriverVersion for signed drivers whose manufacturer and description match. No
            // matching device gives an empty string, which differs from any non-empty packaged
            // version, so the task then runs.
            var version = _powershell.Run("Get-WmiObject win32_pnpsigneddriver | where {$_.Manufacturer -match \"Intel\" -and $_.Description -match \"Graphics\"} | % {$_.DriverVersion}").Trim();
            var versionToInstall = _fileIo.Read(Path.Combine(_localFolder, VersionFile)).Trim();

            // Exact string compare after trimming; with two matching adapters the output holds two
            // lines and never equals the packaged version.
            var isNeeded = version != versionToInstall;
            Log("Current version: '{0}', Packaged Version '{1}', Need to run: {2}", version, versionToInstall, isNeeded);
            return isNeeded;
        }

        public void DisableWriteFilter(IWriteFilter writeFilter)
        {
            if (!writeFilter.IsWriteFilterEnabled())
                return;

            writeFilter.DisableWriteFilter();
        }

        public void RunTask()
        {
            // The temp folder is cleared first because ZipFile.ExtractToDirectory throws if a file
            // it extracts already exists.
            _fileIo.DeleteFolder(TempFolder);
            var zipFile = Path.Combine(_localFolder, GraphicsZipFile);
            ZipFile.ExtractToDirectory(zipFile, TempFolder);
            var setupFile = Path.Combine(TempFolder, SetupFile);
            // Runs setup silently with overwrite and writes its report to c:\logs; its output is
            // not logged.
            _consoleRunner.Run(setupFile, "-report c:\\logs -s -overwrite");
        }

        public void EnableWriteFilter(IWriteFilter writeFilter)
        {
            if (writeFilter.IsWriteFilterEnabled())
                return;
            writeFilter.EnableWriteFilter();
        }
    }
}
