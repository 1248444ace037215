/*
 * Declares the draw message, whose payload is a WhiteBoardDraw. Like the other whiteboard
 * messages, it has one constructor taking a receive callback, one taking a payload to send, and a
 * parameterless one.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class DrawWhiteBoardMessage : StringDataFanoutMessage<WhiteBoardDraw>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        public DrawWhiteBoardMessage(Action<WhiteBoardDraw> onMessageReceived) : base(onMessageReceived)
        {
        }

        public DrawWhiteBoardMessage(WhiteBoardDraw payloadToSend) : base(payloadToSend)
        {
        }


        public DrawWhiteBoardMessage()
        {
        }

        public override string GetName()
        {
            return "Draw";
        }
    }
}
