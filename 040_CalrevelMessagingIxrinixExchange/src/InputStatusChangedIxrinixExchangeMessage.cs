using System;
using System.Collections.Generic;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_InputStatusChangedIxrinixExchangeMessage.cs
     * InputStatusChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is changes in inputs.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnInputStatusChanged"/>
    public class InputStatusChangedIxrinixExchangeMessage : StringDataFanoutMessage<List<QuatezaInputInfo>>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public InputStatusChangedIxrinixExchangeMessage(Action<List<QuatezaInputInfo>> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The QuatezaInputMessage passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public InputStatusChangedIxrinixExchangeMessage(List<QuatezaInputInfo> payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for InputStatusChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public InputStatusChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is a list of input info, so receivers get every reported input in one
            // delivery.
            return "InputStatusChanged";
        }
    }
}
