/*
 * Controls the Windows Unified Write Filter by building PowerShell WMI commands against the
 * UWF_Filter and UWF_Volume classes. Queries parse the command output text. Changes count as
 * successful when the WMI method's ReturnValue is 0, and then set an in-memory pending flag that
 * the setup manager reads to decide on a restart. Volume commands target the C: volume's
 * next-session settings.
 */
using FENVAVEL.Lang;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.WriteFilter
{
    public class PowershellWriteFilter : IWriteFilter
    {

        /// <summary>
        /// Namespace argument appended to every Get-WmiObject call.
        /// </summary>
        readonly string __commonArgs = "-namespace \"root\\standardcimv2\\embedded\"";

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        readonly IPowershell _powershell;
        /// <summary>
        /// Set by any successful change and never cleared by this class, so it stays true for the
        /// life of the instance.
        /// </summary>
        bool _pendingChanges;

        public PowershellWriteFilter(IPowershell powershell)
        {
            _powershell = powershell;
            _pendingChanges = false;
        }

        public IEnumerable<string> GetCurrentExclusions()
        {
            
            string cmd = "{0} " +
                        "| % {{ $_.GetExclusions().ExcludedFiles }} " +
                        "| % {{ $_.FileName }}";

            var powershellExclusionResults = _powershell.Run(string.Format(cmd, GetVolumeWithCDriveAndNotCurrentSession()));
            // Each output line is one excluded file name. Null output gives an empty list, and
            // blank lines left by CR/LF pairs are dropped.
            return powershellExclusionResults == null ? (IEnumerable<string>)new List<string>() : powershellExclusionResults.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool AreTherePendingChanges()
        {
            return _pendingChanges;
        }

        /// <summary>
        /// ORs the result into the flag and passes it back unchanged, so a failed change never
        /// clears an earlier success.
        /// </summary>
        bool UpdatePendingChanges(bool wasChangeSuccessful)
        {
            if (wasChangeSuccessful)
                Log("Write Filter setting changed. Reboot required.");
            _pendingChanges |= wasChangeSuccessful;
            return wasChangeSuccessful;
        }

        public bool EnableWriteFilter()
        {
            return UpdatePendingChanges(ChangeEnabled(true));
        }

        public bool DisableWriteFilter()
        {
            return UpdatePendingChanges(ChangeEnabled(false));
        }

        public bool AddExclusion(string filename)
        {
            return UpdatePendingChanges(ChangeExclusion(true, filename));
        }

        public bool RemoveExclusion(string filename)
        {
            return UpdatePendingChanges(ChangeExclusion(false, filename));
        }

        public bool IsWriteFilterEnabled()
        {
            // Reads CurrentEnabled, the state of the running session. bool.TryParse accepts "True"
            // with trailing whitespace, and any output that does not parse, such as an error
            // message, is taken as disabled.
            var getWriteFilterCmd = "$driver = " + GetFilter() + "; $driver.CurrentEnabled;";
            var result = _powershell.Run(getWriteFilterCmd);
            
            bool parsedResult;
            if (!bool.TryParse(result, out parsedResult))
            {
                return false;
            }
            else
            {
                return parsedResult;
            }
        }

        /// <summary>
        /// Reads Protected of the C: volume's next-session instance. Empty output or anything that
        /// is not a single boolean, such as two lines, yields false.
        /// </summary>
        public bool IsCDriveProcted()
        {
            var cmd = "{0} " +
                        "| % {{ $_.Protected }}";
            var command = string.Format(cmd, GetVolumeWithCDriveAndNotCurrentSession());
            var result = _powershell.Run(command);
            bool parsedResult = false;
            if (!bool.TryParse(result, out parsedResult))
            {
                Log("Unable to parse 'IsWriteFilterEnabledOnSystem' result from powershell, assuming false.");
            }
            return parsedResult;
        }

        private bool ChangeExclusion(bool shouldAdd, string filename)
        {
            var action = shouldAdd ? "Add" : "Remove";
            Log("{0} write filter exclusion for: {1}", action, filename);

            // Single quotes are doubled because the name is placed inside a single-quoted
            // PowerShell string: a'b becomes 'a''b'.
            var quotedFilename = filename == null ? null : filename.Replace("'", "''");
            // Doubled braces are string.Format escapes and reach PowerShell as single braces,
            // giving a script block that calls AddExclusion or RemoveExclusion and prints its
            // ReturnValue.
            string cmd = "{0} " +
                        "| % {{ $_.{1}Exclusion('{2}').ReturnValue }}";
            string command = string.Format(cmd, GetVolumeWithCDriveAndNotCurrentSession(), action, quotedFilename);
            var result = _powershell.Run(command);
            bool wasChangeSucessful =  WasReturnValueSuccessful(result);

            Log("{0} '{1}' {2}", action, filename, wasChangeSucessful ? "successful" : "failed");
            return wasChangeSucessful;
        }

        private bool ChangeEnabled(bool enabled)
        {
            var action = enabled ? "Enable" : "Disable";
            Log("{0} write filter", action);
            // Calls Enable() or Disable() on the filter object; the printed ReturnValue decides
            // success.
            var cmd = "$driver = " + GetFilter() + "; " +
                      "$driver." + action + "().ReturnValue;";
            var result = _powershell.Run(cmd);
            bool wasChangeSucessful = WasReturnValueSuccessful(result);

            Log("{0} the write filter {1}", action, wasChangeSucessful ? "successful" : "failed");
            return wasChangeSucessful;
        }

        private bool WasReturnValueSuccessful(string result)
        {
            int parsedResult;
            // Success only for output that parses to 0, surrounding whitespace allowed; empty
            // output or any other code counts as failure.
            return int.TryParse(result, out parsedResult) && parsedResult == 0;
        }

        private string GetVolumeWithCDriveAndNotCurrentSession()
        {
            // CurrentSession false selects the volume instance holding the next session's
            // settings, which is where the changes made here are written.
            return "Get-WmiObject -class UWF_Volume " + __commonArgs + "" +
                    " | where { $_.DriveLetter -eq \"C:\" -and $_.CurrentSession -eq $false }";
        }

        private string GetFilter()
        {
            return "Get-WmiObject -class UWF_Filter " + __commonArgs;
        }
    }
}
