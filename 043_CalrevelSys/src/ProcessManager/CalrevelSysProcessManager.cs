using System;
using System.Diagnostics;
using System.IO;
using Calrevel.Sys.Console;
using Calrevel.Sys.Processes;

namespace Calrevel.Sys.ProcessManager
{
    /// <summary>
    /// Runs one program through the console runner and starts it again when it exits without Stop
    /// being called. Stop with forceCleanup also kills every process with the program's name.
    /// </summary>
    public class CalrevelSysProcessManager : IProcessManager
    {
        private readonly IProcessFinder _processFinder;
        private readonly IConsoleRunner _consoleRunner;
        private readonly object _lock = new object();

        private IProcess _process;
        private string _processName;
        /// <summary>
        /// Counts Start and Stop calls, so an exit from an earlier run is never taken as unexpected.
        /// </summary>
        private int _run;

        public event Action<string> Log;
        public event Action<Exception, string> LogEx;

        public CalrevelSysProcessManager(IProcessFinder processFinder, IConsoleRunner consoleRunner)
        {
            _processFinder = processFinder;
            _consoleRunner = consoleRunner;
        }

        public void Start(string exeToRun,
            string args = null,
            Action<string> standardOutputCallback = null,
            Action<string> errorOutputCallback = null,
            Action<ProcessStartInfo> customProcessConfig = null,
            string processName = null,
            bool restartOnUnexpectedExit = true,
            Action<int, bool> processExited = null)
        {
            int run;
            lock (_lock)
            {
                run = ++_run;
                _processName = processName ?? Path.GetFileNameWithoutExtension(exeToRun);
            }

            Action start = null;
            start = () =>
            {
                RaiseLog(string.Format("Starting {0} {1}", exeToRun, args));
                var process = _consoleRunner.RunAsync(exeToRun, args, customProcessConfig, standardOutputCallback, errorOutputCallback,
                    code => OnExited(run, code, restartOnUnexpectedExit, processExited, start));
                lock (_lock)
                {
                    if (run == _run) _process = process;
                }
            };

            StartProcess(start);
        }

        public void Stop(bool forceCleanup = true)
        {
            IProcess process;
            string processName;
            lock (_lock)
            {
                _run++;
                process = _process;
                processName = _processName;
                _process = null;
            }

            try
            {
                if (process != null && !process.WaitForExit(0))
                {
                    RaiseLog(string.Format("Stopping {0}", processName));
                    process.Kill();
                    process.WaitForExit();
                }

                if (forceCleanup && processName != null)
                {
                    foreach (var other in _processFinder.GetProcessByName(processName))
                    {
                        other.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                RaiseLogEx(ex, string.Format("Error stopping {0}", processName));
            }
        }

        public IProcess GetCurrentProcess()
        {
            lock (_lock)
            {
                return _process;
            }
        }

        private void OnExited(int run, int exitCode, bool restartOnUnexpectedExit, Action<int, bool> processExited, Action start)
        {
            bool unexpected;
            lock (_lock)
            {
                unexpected = run == _run;
            }

            RaiseLog(string.Format("{0} exited with code {1}{2}", _processName, exitCode, unexpected ? " unexpectedly" : string.Empty));

            if (processExited != null)
            {
                processExited(exitCode, unexpected);
            }

            if (unexpected && restartOnUnexpectedExit)
            {
                StartProcess(start);
            }
        }

        private void StartProcess(Action start)
        {
            try
            {
                start();
            }
            catch (Exception ex)
            {
                RaiseLogEx(ex, "Error starting process");
            }
        }

        private void RaiseLog(string message)
        {
            var log = Log;
            if (log != null) log(message);
        }

        private void RaiseLogEx(Exception ex, string message)
        {
            var logEx = LogEx;
            if (logEx != null) logEx(ex, message);
        }
    }
}
