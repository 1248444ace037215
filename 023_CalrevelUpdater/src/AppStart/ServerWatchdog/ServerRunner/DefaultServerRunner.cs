/*
 * Runs the configured server executable, wrapped in environment setup and teardown. Run calls
 * SetupEnvironment on each configurator in the order given, then starts the server or attaches to
 * one already running. It raises EnteredRunningState and blocks until the process exits. Then it
 * tears the configurators down in reverse order. A process found already running is waited on
 * instead of launched, and its result is reported as -2 cast to ExitCodes because its exit code is
 * not read. Setup failures trigger a computer restart request, while teardown failures are only
 * logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Calrevel.Sys;
using Calrevel.Sys.Console;
using Calrevel.Sys.Processes;
using Calrevel.Sys.Processes.Process;
using Calrevel.Updater.SystemStateMonitor;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner
{
    public class DefaultServerRunner : IServerRunner, IRunningStateEnteringSource
    {
        private readonly ISettings _settings;
        private readonly IComputerRestarter _computerRestarter;
        private readonly IConsoleRunner _consoleRunner;
        /// <summary>
        /// Holds the params array given to the constructor, so Reverse in Run walks it back to
        /// front. An empty array means no setup or teardown at all.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerable<IEnvironmentConfigurator> _environmentConfigurators;

        private void Log(EventLogEntryType messageType, string sourceMessage, params object[] args)
        {
            DefaultAppStart.Log(messageType, sourceMessage, args);
        }
        private void Log(Exception ex, string sourceMessage, params object[] args)
        {
            DefaultAppStart.Log(ex, sourceMessage, args);
        }

        public event Action EnteredRunningState;

        public DefaultServerRunner(ISettings settings, IComputerRestarter computerRestarer, IConsoleRunner consoleRunner,
                                   params IEnvironmentConfigurator[] environmentConfigurators)
        {
            _settings = settings;
            _computerRestarter = computerRestarer;
            _consoleRunner = consoleRunner;
            _environmentConfigurators = environmentConfigurators;
        }

        /// <summary>
        /// Teardown runs only if RunServerProcess returns. The exceptions thrown there, for a
        /// missing executable or a null process, skip every teardown and propagate to the caller.
        /// </summary>
        public ExitCodes Run()
        {
            foreach (var environmentConfigurator in _environmentConfigurators)
            {
                SetupEnvironment(environmentConfigurator);
            }

            var ret = RunServerProcess(_settings.GetExecPath());

            // Undoes setups last-in-first-out. For example, configurators A, B, C are set up as A,
            // B, C and torn down as C, B, A.
            foreach (var environmentConfigurator in _environmentConfigurators.Reverse())
            {
                TearDownEnvironment(environmentConfigurator);
            }

            return ret;
        }

        private void SetupEnvironment(IEnvironmentConfigurator ec)
        {
            try
            {
                Log(EventLogEntryType.Information, "Running setup for: {0}", ec);
                ec.SetupEnvironment();
                Log(EventLogEntryType.Information, "Setup complete.");
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so once Restart returns, control goes back to
                // Run's loop and the next configurator is still set up.
                Log(ex, "Error setting up environment for {0}. Attempting restart.", ec);
                _computerRestarter.Restart();
            }
        }

        private void TearDownEnvironment(IEnvironmentConfigurator ec)
        {
            try
            {
                Log(EventLogEntryType.Information, "Running tear down for: {0}", ec);
                ec.TearDownEnvironment();
                Log(EventLogEntryType.Information, "Tear down complete");
            }
            catch (Exception ex)
            {
                // Logged and ignored so the remaining configurators still get their teardown.
                Log(ex, "Error tearing down environment for {0}. Continuing anyway.", ec);
            }
        }

        /// <summary>
        /// The event fires after the process is launched or found but before the blocking wait, so
        /// listeners learn of the running state while the server is live.
        /// </summary>
        private ExitCodes RunServerProcess(string exePath)
        {
            bool processAlreadyRunning;
            IProcess process;

            LookForExecutable(exePath, out processAlreadyRunning, out process);
            StartProcess(exePath, ref processAlreadyRunning, ref process);
            RaiseEnteredRunningState();
            return WaitForProcessToExit(processAlreadyRunning, process);
        }

        private void RaiseEnteredRunningState()
        {
            if (EnteredRunningState != null)
            {
                EnteredRunningState();
            }
        }

        private void LookForExecutable(string exePath, out bool processAlreadyRunning, out IProcess process)
        {
            processAlreadyRunning = false;
            process = null;

            // GetProcessesByName wants the bare name, so "C:\app\Server.exe" becomes "Server". Any
            // process with that name matches regardless of its folder, and only the first match is
            // wrapped.
            var processes = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));

            if (processes.Length > 0)
            {
                process = new SystemDiagnosticProcess(processes[0]);
            }
        }

        /// <summary>
        /// Chooses one of three cases: attach to the process found earlier, launch the file if it
        /// exists, or log and throw when neither holds.
        /// </summary>
        private void StartProcess(string exePath, ref bool processAlreadyRunning, ref IProcess process)
        {
            if (process != null)
            {
                processAlreadyRunning = true;

                Log(EventLogEntryType.Warning, "Server instance already running.  Waiting for instance to complete");
            }
            else if (File.Exists(exePath))
            {
                Log(EventLogEntryType.Information, "Launching Executable: {0}", exePath);

                // Both standard output and standard error lines are routed to LogOutput.
                process = _consoleRunner.RunAsync(exePath, null, null, LogOutput, LogOutput, null);
            }
            else
            {
                Log(EventLogEntryType.Warning, string.Format("Executable not found: {0}", exePath), exePath);
                // Propagates out of Run, so no configurator is torn down after this.
                throw new Exception("Exe not found");
            }
        }

        /// <summary>
        /// Prefixes each line the server writes with "[Server]" before it reaches the event log.
        /// </summary>
        private void LogOutput(string line)
        {
            Log(EventLogEntryType.Information, string.Format("[Server] {0}", line));
        }

        private ExitCodes WaitForProcessToExit(bool processAlreadyRunning, IProcess process)
        {
            if (process == null)
            {
                throw new Exception("Process is null");
            }

            Log(EventLogEntryType.Information, "Waiting for process to exit...");

            process.WaitForExit();

            Log(EventLogEntryType.Information, "Process exited...");

            // A process found rather than launched has its exit code left unread, so the fixed
            // value -2 is returned instead.
            if (processAlreadyRunning)
            {
                Log(EventLogEntryType.Information, "... unable to get exit code");

                return GetExitCode(-2);
            }

            var code = process.ExitCode;

            Log(EventLogEntryType.Information, "... exit code: {0}", code);

            return GetExitCode(code);
        }

        /// <summary>
        /// A plain cast: any integer passes through even if no ExitCodes member has that value.
        /// </summary>
        private ExitCodes GetExitCode(int i)
        {
            return (ExitCodes)i;
        }
    }
}
