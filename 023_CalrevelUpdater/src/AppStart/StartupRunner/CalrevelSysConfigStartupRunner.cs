/*
 * Starts each program registered for startup without waiting for it to finish. The key appears
 * only in log messages, and the value is passed to the console runner. A failure to start one item
 * is logged, and the loop continues with the next.
 */
using System;
using System.Diagnostics;

using Calrevel.Sys.Config;
using Calrevel.Sys.Console;
using Calrevel.Sys;

namespace Calrevel.Updater.AppStart.StartupRunner
{
    class CalrevelSysConfigStartupRunner : IStartupRunner
    {
        private IStartup Startup { get; set; }
        private IConsoleRunner ConsoleRunner { get; set; }

        public CalrevelSysConfigStartupRunner(IStartup startup, IConsoleRunner consoleRunner)
        {
            Startup = startup;
            ConsoleRunner = consoleRunner;
        }

        public void RunAllStartupItems()
        {
            foreach (var kvp in Startup.GetRegisteredStartupPrograms())
            {
                try
                {
                    DefaultAppStart.Log(EventLogEntryType.Information, "Starting {0} {1}", kvp.Key, kvp.Value);
                    ConsoleRunner.RunAsync(kvp.Value);
                }
                catch (Exception ex)
                {
                    DefaultAppStart.Log(ex, "Error trying to run startup item '{0}' ({1})", kvp.Key, kvp.Value);
                }
            }
        }
    }
}
