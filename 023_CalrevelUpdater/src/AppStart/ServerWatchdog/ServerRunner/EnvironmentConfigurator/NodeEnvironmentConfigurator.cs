/*
 * Launches a Node.js web server from the current build folder during setup and stops it at
 * teardown through IProcessManager. The process runs with its working directory set to the build's
 * web folder and NODE_PATH pointing at that folder's node_modules. Output from node and from the
 * process manager goes to a fixed log file, whose size is kept in check at each setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using Calrevel.Messaging;
using Calrevel.Sys;
using Calrevel.Sys.Console;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator
{
    public class NodeEnvironmentConfigurator : IEnvironmentConfigurator
    {
        private readonly ISettings _settings;
        private readonly IProcessManager _processManager;

        private string LogFile
        {
            get { return @"C:\logs\node.log"; }
        }

        public NodeEnvironmentConfigurator(ISettings settings, IProcessManager processManager)
        {
            _settings = settings;
            _processManager = processManager;

            // Handlers are attached once per instance, in the constructor, so repeated setup and
            // teardown cycles add no duplicate logging.
            _processManager.Log += l => Log(EventLogEntryType.Information, l);
            _processManager.LogEx += (ex, l) => Log(EventLogEntryType.Error, string.Format("{0}: {1}", l, ex));
        }

        public void SetupEnvironment()
        {
            FileLogger.KeepLogFileSizeInCheck(LogFile);

            const string webFolder = "Ixrinix-NodeJS";

            const string node = @"C:\Program Files\nodejs\node.exe";
            // E.g. BuildRoot "D:\b" and CurBuild "42" give "D:\b\42\Ixrinix-NodeJS\index.js".
            var script = Path.Combine(GetRootFolder(), webFolder, "index.js");
            // Quoting keeps a script path containing spaces as one argument to node.
            var args = string.Format("\"{0}\"", script);

            // Unlike most configurators here, this throws. DefaultServerRunner catches it and
            // requests a computer restart.
            if (!File.Exists(script))
            {
                throw new Exception(string.Format("'{0}' does not exist. Can't start web server.", script));
            }

            Action<string> logOut = l => LogFromNode(EventLogEntryType.Information, l);
            Action<string> logErr = l => LogFromNode(EventLogEntryType.Error, l);
            // Handed to Start so the process manager can adjust the ProcessStartInfo before
            // launch.
            Action<ProcessStartInfo> setInfo = p => SetProcessInfo(p, webFolder);

            _processManager.Start(node, args, logOut, logErr, setInfo, null, true, null);
        }

        private void SetProcessInfo(ProcessStartInfo info, string webFolder)
        {
            // Root and web folder are recomputed from settings at launch time, so they match the
            // script path built in SetupEnvironment.
            info.EnvironmentVariables["NODE_PATH"] = Path.Combine(GetRootFolder(), webFolder, "node_modules");
            info.WorkingDirectory = Path.Combine(GetRootFolder(), webFolder);
        }

        private string GetRootFolder()
        {
            return Path.Combine(_settings.BuildRoot, _settings.CurBuild);
        }

        private void LogFromNode(EventLogEntryType messageType, string line)
        {
            Log(messageType, string.Format("[node] {0}", line));
        }

        private void Log(EventLogEntryType messageType, string line)
        {
            FileLogger.Log(LogFile, messageType, line);
        }

        public void TearDownEnvironment()
        {
            _processManager.Stop(true);
        }
    }
}
