/*
 * Base class for exiter decorators. Each of the four exit operations runs the subclass's pre-exit
 * hook first, then forwards the same operation to the wrapped exiter if the hook allows it.
 */
using System;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.AppExiter
{
    public abstract class AppExiterDecoratorBase : IAppExiter
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.AppExiter.AppExiterDecoratorBase");


        private readonly IAppExiter _appExiter;

        public AppExiterDecoratorBase(IAppExiter wrappedAppExiter)
        {
            _appExiter = wrappedAppExiter;
        }


        public void CompletleyExitAllApplications()
        {
            Run(() => _appExiter.CompletleyExitAllApplications());
        }

        public void RestartThisApplication()
        {
            Run(()=> _appExiter.RestartThisApplication());
        }

        public void RestartComputer()
        {
            Run(() => _appExiter.RestartComputer());
        }

        public void PowerDownComputer()
        {
            Run(()=> _appExiter.PowerDownComputer());
        }


        private void Run(Action wrappedAppExiterAction)
        {
            // Starts as true, so if the hook throws, the error is logged and the finally block
            // still runs the wrapped exit. Only a hook that returns false stops it.
            var shouldContinueProcessing = true;
            try
            {
                shouldContinueProcessing = ActionToRunBeforeExiting();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error performing action before exiting");
            }
            finally
            {
                if (shouldContinueProcessing)
                    wrappedAppExiterAction();
            }
        }

        /// <summary>
        /// Return false to suppress the wrapped exit for this call.
        /// </summary>
        protected abstract bool ActionToRunBeforeExiting();
    }
}
