/*
 * Opens Windows firewall access around the server's lifetime. Setup enables the existing "Bonjour
 * Service" rule through netsh for the domain, private and public profiles. It then adds a rule via
 * IFirewallManager for the executable path from settings, followed by each extra executable passed
 * to the constructor. Teardown removes rules for that same list but leaves the Bonjour rule
 * enabled. Errors thrown by rule add and remove calls are logged and swallowed, so one failing
 * executable does not stop the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Calrevel.Sys;
using Calrevel.Sys.Console;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator
{
    public class FirewallEnvironmentConfigurator : IEnvironmentConfigurator
    {
        private readonly IConsoleRunner _consoleRunner;
        private readonly IFirewallManager _firewallManager;
        private readonly ISettings _settings;
        /// <summary>
        /// Full executable paths from the constructor's params array; their order is the order of
        /// both adding and removing.
        /// </summary>
        private readonly IEnumerable<string> _exesToAllow;

        private void LogError(string error, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Error, error, args);
        }

        private void Log(string message, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, message, args);
        }
        public FirewallEnvironmentConfigurator(IConsoleRunner consoleRunner, IFirewallManager firewallManager, ISettings settings, params string[] fullExeFilesToAllow)
        {
            _consoleRunner = consoleRunner;
            _firewallManager = firewallManager;
            _settings = settings;
            _exesToAllow = fullExeFilesToAllow;
        }

        public void SetupEnvironment()
        {
            AllowAllForBonjour();

            // make sure the server app can be connected to
            AddExecutableRule(_settings.GetExecPath());

            foreach(var allow in _exesToAllow)
            {
                AddExecutableRule(allow);
            }
        }

        public void TearDownEnvironment()
        {
            RemoveExecutableRule(_settings.GetExecPath());

            foreach(var allow in _exesToAllow)
            {
                RemoveExecutableRule(allow);
            }
        }

        private void AllowAllForBonjour()
        {
            const string Cmd = "advfirewall firewall set rule name=\"Bonjour Service\" new enable=Yes profile=domain,private,public";

            var result = _consoleRunner.Run("netsh", Cmd);

            // Success is judged only by the substring "Ok" in netsh's output. Null or other output
            // logs an error, and setup carries on with the executable rules.
            if (result == null || result.Contains("Ok") == false)
            {
                LogError("Failed to configure firewall for Bonjour.  Response from netsh: {0}", result);
            }
        }

        private void AddExecutableRule(string executable)
        {
            Log("Adding firewall exception for: {0}", executable);

            // A missing file skips AddRule, yet TearDownEnvironment still calls RemoveRule for
            // that same path.
            if (File.Exists(executable) == false)
            {
                LogError("Unable to fine EXE for firewall rule: {0}", executable);
                return;
            }

            try
            {
                _firewallManager.AddRule(executable);
            }
            catch (System.Exception e)
            {
                LogError(e.Message);
            }
        }

        private void RemoveExecutableRule(string executable)
        {
            Log("Removing firewall rule for: {0}", executable);
            try
            {
                _firewallManager.RemoveRule(executable);
            }
            catch (System.Exception e)
            {
                LogError(e.Message);
            }
        }
    }
}
