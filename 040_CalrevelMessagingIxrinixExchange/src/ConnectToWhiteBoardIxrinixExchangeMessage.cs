using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_ConnectToWhiteBoardIxrinixExchangeMessage.cs
     * ConnectToWhiteBoardIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is begin connection to WB.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Receiving.IIxrinixExchangeCallback.OnConnectToWhiteBoard"/>
    public class ConnectToWhiteBoardIxrinixExchangeMessage : StringDataFanoutMessage<ConnectionInfo>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public ConnectToWhiteBoardIxrinixExchangeMessage(Action<ConnectionInfo> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The ConnectionInfo passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public ConnectToWhiteBoardIxrinixExchangeMessage(ConnectionInfo payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for ConnectToWhiteBoardIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public ConnectToWhiteBoardIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the connection info needed to begin connecting to the whiteboard.
            return "ConnectToWhiteBoard";
        }
    }
}
