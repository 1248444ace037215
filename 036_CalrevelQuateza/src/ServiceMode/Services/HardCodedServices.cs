/*
 * Builds the fixed service menu, where each entry pairs a numeric string ID with an action. Most
 * entries start an external program through the console runner using shell execute. The others
 * exit, restart or shut down through IAppExiter, delete log files, run a software update, or mark
 * the next startup for reset. RunService looks up an entry by ID and runs it, and it logs any
 * failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using FENVAVEL.Logging;
using ConejoCore;
using Fix.Jalvera.Quateza;
using Calrevel.Registry;
using Calrevel.Sys.Console;
using Calrevel.Quateza.ServiceMode.ServiceItem;

namespace Calrevel.Quateza.ServiceMode.Services
{
	internal class HardCodedServices : IServices
    {
        private readonly IConsoleRunner _consoleRunner;
        private readonly IAppExiter _appExiter;
        private readonly ISoftwareUpdater _softwareUpdater;
        private readonly IQuatezaServer _server;
        private readonly IZallaVexRegistry _zallaVexRegistry;
        private readonly String _dataRootFolder;
        /// <summary>
        /// Entries are kept in the order they were added. Because RunService uses Find, the first
        /// entry with a given ID wins, so IDs should stay unique.
        /// </summary>
        private readonly List<ActionServiceItem> _services;
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.ServiceMode.Services");

        public HardCodedServices(IConsoleRunner consoleRunner, IAppExiter appExiter, ISoftwareUpdater softwareUpdater, IQuatezaServer server, IZallaVexRegistry zallaVexRegistry, string dataRootFolder)
        {
            _consoleRunner = consoleRunner;
            _appExiter = appExiter;
            _softwareUpdater = softwareUpdater;
            _server = server;
            _zallaVexRegistry = zallaVexRegistry;
            _dataRootFolder = dataRootFolder;
            _services = new List<ActionServiceItem>();

            AddHardCodedServices();
        }

        public IEnumerable<IServiceItem> Services { get { return _services; } }

        private void AddHardCodedServices()
        {
            // The Task Manager entry is kept so that Exit Software can open it before everything
            // shuts down.
            var taskManager = Add("1", "TaskManager", "taskmgr.exe");
            Add("2", "View Ixrinix Config", "notepad.exe", Path.Combine(_dataRootFolder,"IxrinixConfig.xml"));
            Add("3", "Start TestClient", "QuatezaTestClient.exe");
            Add("4", "Performance Monitor", "perfmon.exe");
            Add("5", "Computer Management", "mmc.exe", "compmgmt.msc");

            Add("6", "Start Touch", "QuatezaTouchControls.exe");
            Add("7", "Networks", "ncpa.cpl");

            Add("8", "Command Prompt", "cmd.exe", "/k mode 120,75");

            Add("9", "Exit Software", () =>
                {
                    // Opens Task Manager first, so a usable tool is still running after all
                    // applications exit.
                    taskManager.Run();
                    _appExiter.CompletleyExitAllApplications();
                });

            Add("10", "Windows Explorer", "explorer.exe");

            // /C tells xcopy to keep copying after errors. The source folder and the target drive
            // are fixed paths.
            Add("11", "Copy Logs to USB", "xcopy", @"/C c:\logs\*.log d:\");

            Add("12", "Restart Software", () => _appExiter.RestartThisApplication());

            Add("13", "Device Manager", "mmc.exe", "devmgmt.msc");

			Add("14", "View Logs", @"c:\tools\baretail.exe", @"c:\logs\ixrinix.log c:\logs\touch.log c:\logs\node.log c:\logs\updater.log");

			Add("15", "Reboot", () => _appExiter.RestartComputer());
            
			Add("16", "Control Panel", "control");

			Add("17", "Clear Log", ClearLogs);

            Add("18", "Shutdown", () => _appExiter.PowerDownComputer());

            Add("19", "Ignore Activation", IgnoreActivation);

			Add("20", "Update SW from USB", UpdateSoftware);

			Add("21", "Print Serial Numbers", @"c:\temp\SerialNumberPrintClient\UbiSerialNumberPrintClient.exe");
            Add("22", "Open Ixrinix Tester Folder", LaunchTestingTool);
		}

        /// <summary>
        /// Opens the tester folder in Explorer and then exits all applications.
        /// </summary>
        private void LaunchTestingTool()
        {
            RunExe("explorer.exe", "C:\\temp\\Tester");
            _appExiter.CompletleyExitAllApplications();
        }

        private void UpdateSoftware()
        {
            // Shows a message box when no update is available, otherwise starts the update.
            if (!_softwareUpdater.IsSoftwareUpdateAvailable().IsUpdateAvaliable)
                MessageBox.Show("No updates found");
            else
                _softwareUpdater.UpdateSoftware();
            
        }

        ActionServiceItem Add(String id, String name, Action command)
        {
            var serviceItem = new ActionServiceItem(id, name, command);
            _services.Add(serviceItem);
			return serviceItem;
        }

        ActionServiceItem Add(String id, String name, String exe, String args = null)
        {
			// The exe and args are captured by the lambda, and the program is only started when
			// the item is run.
			return Add(id, name, () => RunExe(exe, args));
        }

        void RunExe(String exe, String args = null)
        {
            _consoleRunner.RunAsync(
                exe,
                args,
                cfg =>
                    {
                        // Shell execute with a visible window allows non-executable targets such
                        // as ncpa.cpl and the bare name control to be opened by the shell.
                        cfg.CreateNoWindow = false;
                        cfg.UseShellExecute = true;
                    });
        }


        private void ClearLogs()
        {
            ClearLog("ixrinix.log");
            ClearLog("touch.log");
            ClearLog("node.log");
            ClearLog("updater.log");
        }

        /// <summary>
        /// The file is deleted outright rather than emptied. A missing file is still logged as
        /// cleared, and failures such as a locked file are only logged.
        /// </summary>
        private void ClearLog(string logName)
        {
            try
            {
                var path = @"c:\logs\" + logName;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                Log.Info(logName + " cleared.");
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to clear log file.");
            }
        }

        /// <summary>
        /// Matches IDs case-insensitively by current culture. It returns false only for an unknown
        /// ID, and it returns true even when the command throws, because the exception is logged.
        /// </summary>
        public bool RunService(String id)
        {
            var item = _services.Find(i => String.Equals(i.ID, id, StringComparison.CurrentCultureIgnoreCase));
            if (item == null)
                return false;

            try
            {
                item.Run();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to run " + item.Name);
            }
            return true;
        }
        /// <summary>
        /// Tells the server to ignore the required software update and sets the registry flag that
        /// requests a reset on the next startup.
        /// </summary>
        private void IgnoreActivation()
        {
            _server.IgnoreSoftwareUpdateRequired();
            _zallaVexRegistry.ResetOnNextStartUp.Write(true);
        }
    }
}
