using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    /// <summary>
    /// Message function for IP Config when request miracast info.
    /// </summary>
    public class RequestMiracastStatusIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        public RequestMiracastStatusIxrinixExchangeMessage (Action onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor for RequestMiracastStatusIxrinixExchangeMessage 
        /// </summary>
        public RequestMiracastStatusIxrinixExchangeMessage() { }
        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        public override string GetName()
        {
            // Dataless request. The string must stay distinct from the discovery-state request
            // name above, or the two requests get confused.
            return "RequestMiracastStatus";
        }
    }

}
