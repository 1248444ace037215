/*
 * Carries a CurrentStatus as a string-data fanout message named "CurrentStatus", usable for both
 * listening and sending on the diagnostic exchange.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.DiagnosticExchange.Message
{
    public class CurrentStatusMessage : StringDataFanoutMessage<CurrentStatus>, IDiagnosticListeningMessage, IDiagnosticSendingMessage
    {
        /// <summary>
        /// This is the listening form; the callback is handed to the base class.
        /// </summary>
        public CurrentStatusMessage(Action<CurrentStatus> onMessageReceived) : base(onMessageReceived)
        {
        }

        /// <summary>
        /// This is the sending form; the status is handed to the base class.
        /// </summary>
        public CurrentStatusMessage(CurrentStatus status) : base(status)
        {
        }

        public override string GetName()
        {
            return "CurrentStatus";
        }
    }
}
