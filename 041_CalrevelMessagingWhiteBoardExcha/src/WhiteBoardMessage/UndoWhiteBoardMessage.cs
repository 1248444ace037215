/*
 * Declares the undo message, a Guid-payload message built like redo and clear. Its three
 * constructors take a receive callback, a payload to send, or nothing, and GetName returns "Undo".
 */
using System;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class UndoWhiteBoardMessage: StringDataFanoutMessage<Guid>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        public UndoWhiteBoardMessage(Action<Guid> onMessageReceived) : base(onMessageReceived)
        {
        }

        public UndoWhiteBoardMessage(Guid payloadToSend) : base(payloadToSend)
        {
        }


        public UndoWhiteBoardMessage()
        {
        }

        public override string GetName()
        {
            return "Undo";
        }
    }
}
