using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_NodeSettingsChangedIxrinixExchangeMessage.cs
     * NodeSettingsChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is changes in WB's settings.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnNodeSettingsChanged"/>
    public class NodeSettingsChangedIxrinixExchangeMessage : StringDataFanoutMessage<NodeSettings>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public NodeSettingsChangedIxrinixExchangeMessage(Action<NodeSettings> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The node settings passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public NodeSettingsChangedIxrinixExchangeMessage(NodeSettings payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for NodeSettingsChangedIxrinixExchangeMessage
        /// </summary>
        public NodeSettingsChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the node settings.
            return "NodeSettingsChanged";
        }
    }
}
