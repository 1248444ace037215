/*
 * Declares a fanout message carrying a Boolean, created with a callback that receives the flag,
 * with a flag to send, or with no arguments. A fixed literal names it.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    public class WhiteboardStateChangedIxrinixExchangeMessage
       : StringDataFanoutMessage<Boolean>
      , IIxrinixFanoutExchangeListeningMessage
      , IIxrinixFanoutExchangeSendingMessage
    {

        public WhiteboardStateChangedIxrinixExchangeMessage(Action<Boolean> onMessageReceived) : base(onMessageReceived)
        {
        }
        /// <summary>
        /// The flag is handed to the base constructor as the payload.
        /// </summary>
        public WhiteboardStateChangedIxrinixExchangeMessage(Boolean payloadToSend) : base(payloadToSend)
        {
        }
        public WhiteboardStateChangedIxrinixExchangeMessage()
        {
        }

        public override String GetName() => "WhiteboardStateChanged";
    }
}
