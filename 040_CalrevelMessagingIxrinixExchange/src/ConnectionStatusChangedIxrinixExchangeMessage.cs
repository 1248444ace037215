using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_ConnectionStatusChangedIxrinixExchangeMessage.cs
     * ConnectionStatusChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is change in connection to WB.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnConnectionStatusChanged"/>
    public class ConnectionStatusChangedIxrinixExchangeMessage : StringDataFanoutMessage<bool>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public ConnectionStatusChangedIxrinixExchangeMessage(Action<bool> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The connection status passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public ConnectionStatusChangedIxrinixExchangeMessage(bool payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for ConnectionStatusChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public ConnectionStatusChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is a single bool, so receivers get the new connection status directly
            // with no wrapper.
            return "ConnectionStatusChanged";
        }
    }
}
