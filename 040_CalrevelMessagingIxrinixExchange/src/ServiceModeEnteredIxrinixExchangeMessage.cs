/*
 * Declares a dataless fanout message that both exchange message interfaces can use. It is built
 * either around a parameterless callback or with no arguments.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    public class ServiceModeEnteredIxrinixExchangeMessage
      : DatalessFanoutMessage
      , IIxrinixFanoutExchangeListeningMessage
      , IIxrinixFanoutExchangeSendingMessage
    {

        public ServiceModeEnteredIxrinixExchangeMessage(Action onMessageReceived)
          : base(onMessageReceived)
        {
        }

        public ServiceModeEnteredIxrinixExchangeMessage()
        {
        }

        /// <summary>
        /// The name is a fixed literal, so every instance reports the same one.
        /// </summary>
        public override String GetName() => "ServiceModeEntered";
    }
}
