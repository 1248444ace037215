/*
 * Declares a string-carrying fanout message for both exchange message interfaces. It is
 * constructed with a string callback, with a string to send, or with nothing.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    public class UpdateFinishedIxrinixExchangeMessage
      : StringFanoutMessage
      , IIxrinixFanoutExchangeListeningMessage
      , IIxrinixFanoutExchangeSendingMessage
    {

        public UpdateFinishedIxrinixExchangeMessage(Action<String> onMessageReceived)
          : base(onMessageReceived)
        {
        }
        /// <summary>
        /// A null argument is replaced by an empty string before it reaches the base constructor.
        /// </summary>
        public UpdateFinishedIxrinixExchangeMessage(String errorMessageResourceName)
          : base(errorMessageResourceName ?? "")
        {
        }
        public UpdateFinishedIxrinixExchangeMessage()
        {
        }

        public override String GetName() => "UpdateFinished";
    }
}
