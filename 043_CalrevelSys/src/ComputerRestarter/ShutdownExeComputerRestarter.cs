/*
 * Restarts or shuts down by running shutdown.exe through the injected console runner; after Run
 * returns, the base class blocks the caller.
 */
using Calrevel.Sys.Console;

namespace Calrevel.Sys.ComputerRestarter
{
    public class ShutdownExeComputerRestarter  : ComputerRestarterBase
    {
        private IConsoleRunner   ConsoleRunner       { get; set; }

        public ShutdownExeComputerRestarter(IConsoleRunner consoleRunner)
        {
            ConsoleRunner       = consoleRunner;
        }

        protected override void StartRestart()
        {
            Run(true);
        }

        protected override void StartShutdown()
        {
            Run(false);
        }

        private void Run(bool restart)
        {
            // Yields "-r -t 0" for restart or "-s -t 0" for shutdown, a zero-second delay.
            var args = string.Format("{0}", restart ? "-r" : "-s") + " -t 0";
            ConsoleRunner.Run("shutdown.exe", args);
        }
    }
}
