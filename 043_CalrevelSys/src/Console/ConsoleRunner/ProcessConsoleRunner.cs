using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using FENVAVEL.Logging;
using Calrevel.Sys.Processes;
using Calrevel.Sys.Processes.Process;

namespace Calrevel.Sys.Console.ConsoleRunner
{
    /// <summary>
    /// Runs programs with System.Diagnostics.Process, with no window and with standard output and
    /// error redirected (unless customProcessConfig turns on UseShellExecute).
    /// </summary>
    public class ProcessConsoleRunner : IConsoleRunner
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (ProcessConsoleRunner));

        /// <summary>
        /// Waits for the program to end and returns its standard output and error text. Returns
        /// null when the program cannot be started.
        /// </summary>
        public string Run(string fullExe, string args = null, Action<ProcessStartInfo> customProcessConfig = null)
        {
            var output = new StringBuilder();
            Action<string> append = l => { lock (output) output.AppendLine(l); };

            try
            {
                RunAsync(fullExe, args, customProcessConfig, append, append).WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error running {0} {1}", fullExe, args);
                return null;
            }

            lock (output)
            {
                return output.ToString();
            }
        }

        /// <summary>
        /// Starts the program and returns at once. Each output line goes to its callback, and
        /// exitedCallback gets the exit code. Throws when the program cannot be started.
        /// </summary>
        public IProcess RunAsync(string fullExe, string args = null,
            Action<ProcessStartInfo> customProcessConfig = null,
            Action<string> standardOutputCallback = null,
            Action<string> errorOutputCallback = null,
            Action<int> exitedCallback = null)
        {
            // A whole command line (a start-up entry) names its program first, quoted or up to
            // the first space; the rest are its arguments.
            if (args == null && !File.Exists(fullExe))
            {
                var commandLine = fullExe.Trim();
                var end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
                if (end > 0)
                {
                    fullExe = commandLine.Substring(0, end).Trim('"');
                    args = commandLine.Substring(end).TrimStart();
                }
            }

            var info = new ProcessStartInfo(fullExe, args ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            if (customProcessConfig != null)
            {
                customProcessConfig(info);
            }

            if (info.UseShellExecute)
            {
                info.RedirectStandardOutput = false;
                info.RedirectStandardError = false;
            }

            var process = new System.Diagnostics.Process { StartInfo = info };
            var result = new SystemDiagnosticProcess(process);

            process.OutputDataReceived += (s, e) => { if (e.Data != null && standardOutputCallback != null) standardOutputCallback(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null && errorOutputCallback != null) errorOutputCallback(e.Data); };

            if (exitedCallback != null)
            {
                result.Finished += exitedCallback;
            }

            Log.Debug("Running {0} {1}", fullExe, args);
            process.Start();

            if (info.RedirectStandardOutput)
            {
                process.BeginOutputReadLine();
            }
            if (info.RedirectStandardError)
            {
                process.BeginErrorReadLine();
            }

            return result;
        }
    }
}
