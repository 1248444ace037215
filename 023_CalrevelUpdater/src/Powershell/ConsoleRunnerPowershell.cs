/*
 * Runs a PowerShell command line through the console runner and returns its raw output, logging
 * the command and the result.
 */
using FENVAVEL.Lang;
using System;
using System.Diagnostics;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.Powershell
{
    public class ConsoleRunnerPowershell : IPowershell
    {
        readonly IConsoleRunner _consoleRunner;

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        public ConsoleRunnerPowershell(IConsoleRunner consoleRunner)
        {
            _consoleRunner = consoleRunner;
        }

        public string Run(string command)
        {
            // Double quotes are backslash-escaped because the command is wrapped in -command
            // "..."; echo "a" is passed as -command "echo \"a\"". Other characters pass unchanged.
            var escaped = command.Replace("\"", "\\\"");
            Log("Running Powershell: {0}", escaped);
            var output = _consoleRunner.Run("powershell", string.Format("-command \"{0}\"", escaped));
            Log("Result:\r\n{0}", output);
            return output;
        }
    }
}
