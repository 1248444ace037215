/*
 * Carries a single bool as a string-data fanout message named "QuatezaServerStartup", usable for
 * both listening and sending on the diagnostic exchange.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.DiagnosticExchange.Message
{
    public class QuatezaServerStartupMessage : StringDataFanoutMessage<bool>, IDiagnosticListeningMessage, IDiagnosticSendingMessage
    {
        public QuatezaServerStartupMessage(Action<bool> onMessageReceived) : base(onMessageReceived)
        {
        }

        public QuatezaServerStartupMessage(bool wasSuccessful) : base(wasSuccessful)
        {
        }

        /// <summary>
        /// Calls the base class's parameterless constructor and supplies neither a callback nor a
        /// value.
        /// </summary>
        public QuatezaServerStartupMessage()
        {
        }

        public override string GetName()
        {
            return "QuatezaServerStartup";
        }
    }
}
