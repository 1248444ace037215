/*
 * Declares the redo status change message with a bool payload. It shares that type with the undo
 * status change message, so the string from GetName, "RedoStatusChange", is what sets the two
 * apart.
 */
using System;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class RedoStatusChangeWhiteBoardMessage : StringDataFanoutMessage<bool>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        public RedoStatusChangeWhiteBoardMessage(Action<bool> onMessageReceived) : base(onMessageReceived)
        {
        }

        public RedoStatusChangeWhiteBoardMessage(bool payloadToSend) : base(payloadToSend)
        {
        }


        public RedoStatusChangeWhiteBoardMessage()
        {
        }

        public override string GetName()
        {
            return "RedoStatusChange";
        }
    }
}
