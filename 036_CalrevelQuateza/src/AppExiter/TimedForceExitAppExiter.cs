/*
 * Exiter that starts a timer from the factory and then calls the wrapped exiter. When the timer
 * fires after _secondsToWait, it logs a fatal message and repeats the same operation on the
 * fallback exiter. The timer is never cancelled here.
 */
using FENVAVEL.Concurrency;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.AppExiter
{
    public class TimedForceExitAppExiter : IAppExiter
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (TimedForceExitAppExiter));


        private readonly IAppExiter _wrappedAppExiter;
        private readonly IAppExiter _appExiterIfTimedOut;
        private readonly ITimerFactory _timerFactory;
        private readonly double _secondsToWait;

        public TimedForceExitAppExiter(IAppExiter wrappedAppExiter, IAppExiter appExiterIfTimedOut, ITimerFactory timerFactory, double secondsToWait)
        {
            _wrappedAppExiter = wrappedAppExiter;
            _appExiterIfTimedOut = appExiterIfTimedOut;
            _timerFactory = timerFactory;
            _secondsToWait = secondsToWait;
        }

        public void CompletleyExitAllApplications()
        {
            Run(t => t.CompletleyExitAllApplications());
        }

        public void RestartThisApplication()
        {
            Run(t => t.RestartThisApplication());
        }

        public void RestartComputer()
        {
            Run(t => t.RestartComputer());
        }

        public void PowerDownComputer()
        {
            Run(t=>t.PowerDownComputer());
        }


        private void Run(System.Action<IAppExiter> work)
        {
            Log.Debug("Starting restart timer. Set to fire in {0} seconds", _secondsToWait);
            
            // The timer is started before the wrapped call, so it still fires if that call blocks
            // or returns without ending the process.
            _timerFactory.StartNewTimer(_secondsToWait, false, 
                t =>
                {
                    Log.Fatal("Failed to exit app in set amount of time. Delegating to App Exiter to use if timed out");
                    work(_appExiterIfTimedOut);
                });

            // The same lambda, for example t => t.RestartComputer(), is later run against
            // _appExiterIfTimedOut by the timer callback.
            work(_wrappedAppExiter);
        }
    }
}
