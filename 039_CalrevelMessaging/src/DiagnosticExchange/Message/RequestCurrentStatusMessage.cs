/*
 * A fanout message with no payload, named "RequestCurrentStatus". Listeners get an argument-less
 * Action, and senders use the parameterless constructor.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.DiagnosticExchange.Message
{
    public class RequestCurrentStatusMessage : DatalessFanoutMessage, IDiagnosticListeningMessage, IDiagnosticSendingMessage
    {
        public RequestCurrentStatusMessage(Action onMessageReceived) : base(onMessageReceived)
        {
        }

        public RequestCurrentStatusMessage()
        {
        }

        public override string GetName()
        {
            return "RequestCurrentStatus";
        }
    }
}
