using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    /// <summary>
    /// Message function for touchscreen trigger start setup process.
    /// </summary>
    public class TouchScreensSetupIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        public TouchScreensSetupIxrinixExchangeMessage (Action onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor for TouchScreensSetupIxrinixExchangeMessage 
        /// </summary>
        public TouchScreensSetupIxrinixExchangeMessage() { }
        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        public override string GetName()
        {
            // A dataless trigger. Each message that arrives starts the setup process once.
            return "TouchScreensSetup";
        }
    }

}
