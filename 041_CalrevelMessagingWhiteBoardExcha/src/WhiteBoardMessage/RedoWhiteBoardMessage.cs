/*
 * Declares the redo message with a Guid payload, the same payload type as the clear and undo
 * messages. Only the name "Redo" returned by GetName tells them apart.
 */
using System;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class RedoWhiteBoardMessage: StringDataFanoutMessage<Guid>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        public RedoWhiteBoardMessage(Action<Guid> onMessageReceived) : base(onMessageReceived)
        {
        }

        public RedoWhiteBoardMessage(Guid payloadToSend) : base(payloadToSend)
        {
        }


        public RedoWhiteBoardMessage()
        {
        }

        public override string GetName()
        {
            return "Redo";
        }
    }
}
