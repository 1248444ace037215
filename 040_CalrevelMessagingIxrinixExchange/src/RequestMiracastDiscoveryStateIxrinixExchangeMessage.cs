using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    /// <summary>
    /// Message function for IP Config when request miracast info.
    /// </summary>
    public class RequestMiracastDiscoveryStateIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        public RequestMiracastDiscoveryStateIxrinixExchangeMessage (Action onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor for RequestMiracastDiscoveryStateIxrinixExchangeMessage 
        /// </summary>
        public RequestMiracastDiscoveryStateIxrinixExchangeMessage() { }
        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        public override string GetName()
        {
            // The wire name must match on both sides. This message carries no data, so the name is
            // the whole message.
            return "RequestMiracastDiscoveryState";
        }
    }

}
