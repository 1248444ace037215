/*
 * Declares the whiteboard clear message, which carries a Guid payload. It shares that payload type
 * with the undo and redo messages and differs from them only in the name GetName returns.
 */
using System;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class ClearWhiteBoardMessage : StringDataFanoutMessage<Guid>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        public ClearWhiteBoardMessage(Action<Guid> onMessageReceived) : base(onMessageReceived)
        {
        }

        public ClearWhiteBoardMessage(Guid payloadToSend) : base(payloadToSend)
        {
        }


        public ClearWhiteBoardMessage()
        {
        }

        public override string GetName()
        {
            return "Clear";
        }
    }
}
