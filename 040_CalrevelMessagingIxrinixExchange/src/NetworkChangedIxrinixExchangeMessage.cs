using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    /// <summary>
    /// Message received from of the WB when the network has changed.
    /// </summary>
    public class NetworkChangedIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        public NetworkChangedIxrinixExchangeMessage(Action onMessageReceived) : base(onMessageReceived)
        { }

        /// <summary>
        /// Constructor for NetworkChangedIxrinixExchangeMessage 
        /// </summary>
        public NetworkChangedIxrinixExchangeMessage()
        {
        }
        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        public override string GetName()
        {
            // This message carries no payload. The name alone tells listeners that the network has
            // changed.
            return "NetworkChanged";
        }
    }

}
