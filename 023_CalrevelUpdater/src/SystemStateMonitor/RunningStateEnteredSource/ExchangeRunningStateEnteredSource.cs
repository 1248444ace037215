/*
 * Raises EnteredRunningState from the diagnostic exchange. It fires when a server startup message
 * arrives, or when the exchange connection changes to any status other than Connected.
 */
using System;
using System.Diagnostics;
using Calrevel.Messaging.DiagnosticExchange.Message;
using Calrevel.Messaging.Fanout;

namespace Calrevel.Updater.SystemStateMonitor.RunningStateEnteredSource
{
    public class ExchangeRunningStateEnteredSource : IRunningStateEnteringSource
    {
        public event Action EnteredRunningState;

        private void OnEnteredRunningState()
        {
            if (EnteredRunningState != null)
            {
                EnteredRunningState();
            }
        }

        public ExchangeRunningStateEnteredSource(IExchangeClient<Calrevel.Messaging.DiagnosticExchange.IDiagnosticListeningMessage> fanoutClient)
        {
            // Listening starts in the constructor, so the shared client is listening as soon as
            // this object exists.
            fanoutClient.Listen(new QuatezaServerStartupMessage(MessageReceived));
            fanoutClient.ConnectionChanged += fanoutClient_ConnectionChanged;
        }

        private void fanoutClient_ConnectionChanged(ConnectionStatus status, string message)
        {
            // Any status other than Connected is logged as a connection error and also moves the
            // monitor to Running.
            if (status == ConnectionStatus.Connected)
            {
                return;
            }

            AppStart.DefaultAppStart.Log(EventLogEntryType.Information, "Error creating connection to diagnostic exchange. Telling State Monitor that we're running.");
            OnEnteredRunningState();
        }

        /// <summary>
        /// The success flag is only logged; running is raised for false as well as for true.
        /// </summary>
        private void MessageReceived(bool success)
        {
            AppStart.DefaultAppStart.Log(EventLogEntryType.Information, "QuatezaServerStartupMessage({0}) received", success);
            OnEnteredRunningState();
        }
    }
}
