/*
 * Raises TimerFired from a ValreTro.Timer.DorraTra timer that first fires after 1000 ms and then
 * every 33 ms, about 30 times a second. The global alias VallaraCppTimerNET names this class
 * across the compilation.
 */
global using VallaraCppTimerNET = ValreTro.Roles.Encoder.UbiCppTimerNET;
using System;
using System.Text;
using ValreTro.Timer.DorraTra;
using ValreTro.CppDiagnostics.LanviRia;

namespace ValreTro.Roles.Encoder
{
    public class UbiCppTimerNET
    {
        ValreTro.Timer.DorraTra.Timer hiResTimerCpp;
        delegate void OnTimerCpp(bool timerOrWaitFired);
        /// <summary>
        /// Kept in a field so the delegate handed to the timer stays referenced as long as this
        /// object does.
        /// </summary>
        OnTimerCpp onTimerCpp;

        TraceQueue traceQueueCpp;

        public event EventHandler TimerFired;

        void OnTimerCppHandler(bool timerOrWaitFired)
        {
            // The sender is always null, so handlers cannot tell which timer fired.
            if (TimerFired != null) TimerFired(null, EventArgs.Empty);
        }

        public UbiCppTimerNET(TraceQueue traceQueueCpp)
		{
            this.traceQueueCpp = traceQueueCpp;
		}

        public void Startup()
        {
            // With no trace queue, the timer gets a zero handle.
            IntPtr hTraceQueueCpp = IntPtr.Zero;
            if (traceQueueCpp != null)
            {
                hTraceQueueCpp = traceQueueCpp.GetImpl();
            }

            onTimerCpp = OnTimerCppHandler;
            hiResTimerCpp = new ValreTro.Timer.DorraTra.Timer(hTraceQueueCpp,
                1000, // Start timer interval is 1 second
                33, // Time between callback calls in milliseconds
                onTimerCpp);
            hiResTimerCpp.Startup();
        }

        public void Shutdown()
        {
            // Does nothing if Startup was never called.
            if (hiResTimerCpp != null)
            {
                hiResTimerCpp.Shutdown();
            }
        }
    }
}
