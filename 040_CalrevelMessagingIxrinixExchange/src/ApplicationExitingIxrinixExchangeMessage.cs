using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    /// <summary>
    /// Message function for notify ixrinix exiting.
    /// </summary>
    public class ApplicationExitingIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        public ApplicationExitingIxrinixExchangeMessage (Action onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor for ApplicationExitingIxrinixExchangeMessage 
        /// </summary>
        public ApplicationExitingIxrinixExchangeMessage() { }
        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        public override string GetName()
        {
            // Carries no payload. Listeners use it only as a signal that the app is exiting.
            return "ApplicationExiting";
        }
    }

}
