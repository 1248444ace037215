using System;
using System.Collections.Generic;
using System.Linq;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_IxrinixMessageIxrinixExchangeMessage.cs
     * IxrinixMessageIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is new IxrinixMessage.
    /// </summary>
    /// <since>ARK_REL_3_0</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnIxrinixMessage"/>
    public class IxrinixMessageIxrinixExchangeMessage : StringDataFanoutMessage<List<IxrinixMessage>>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_0</since>
        public IxrinixMessageIxrinixExchangeMessage(Action<List<IxrinixMessage>> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The IxrinixMessage passed from WB.</param>
        /// <since>ARK_REL_3_0</since>
        public IxrinixMessageIxrinixExchangeMessage(List<IxrinixMessage> payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for IxrinixMessageIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_0</since>
        public IxrinixMessageIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_0</since> 
        public override string GetName()
        {
            // The payload is a whole list, so receivers get the full set of messages in one
            // delivery rather than one item per message.
            return "IxrinixMessage";
        }
    }
}
