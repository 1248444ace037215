/*
 * Declares the undo status change message with a bool payload, matching the redo status change
 * message. GetName's "UndoStatusChange" is the only difference between the two classes.
 */
using System;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class UndoStatusChangeWhiteBoardMessage : StringDataFanoutMessage<bool>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        public UndoStatusChangeWhiteBoardMessage(Action<bool> onMessageReceived) : base(onMessageReceived)
        {
        }

        public UndoStatusChangeWhiteBoardMessage(bool payloadToSend) : base(payloadToSend)
        {
        }


        public UndoStatusChangeWhiteBoardMessage()
        {
        }

        public override string GetName()
        {
            return "UndoStatusChange";
        }
    }
}
