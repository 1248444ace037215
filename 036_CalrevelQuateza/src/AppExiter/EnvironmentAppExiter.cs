/*
 * Final exiter in the chain: it ends the process with Environment.Exit. Each of the four
 * operations maps to an ExitCodes value, which becomes the process exit code.
 */
using System;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.AppExiter
{
    // This guy should be the living end
    internal class EnvironmentAppExiter : IAppExiter
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (EnvironmentAppExiter));


        public void CompletleyExitAllApplications()
        {
            Run(ExitCodes.COMPLETE_EXIT);
        }

        public void RestartThisApplication()
        {
            Run(ExitCodes.APP_RESTART);
        }

        public void RestartComputer()
        {
            Run(ExitCodes.COMPUTER_RESTART);
        }

        public void PowerDownComputer()
        {
            Run(ExitCodes.COMPUTER_POWER_DOWN); 
        }

        private void Run(ExitCodes code)
        {
            try
            {
                Log.Debug($"Exiting application with the '{code}' exit code.");
                
            }
            finally
            {
                // This sits in finally, so logs are flushed and the process exits even if the
                // debug log call throws. Environment.Exit does not return.
                TraceQueue.Flush();
                Environment.Exit((int) code);
            }
        }

    }
}
