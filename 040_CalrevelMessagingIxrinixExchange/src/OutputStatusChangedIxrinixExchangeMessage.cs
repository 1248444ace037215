using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_OutputStatusChangedIxrinixExchangeMessage.cs
     * OutputStatusChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is changes in outputs.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnOutputStatusChanged"/>
    public class OutputStatusChangedIxrinixExchangeMessage : StringDataFanoutMessage<QuatezaOutputInfo>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public OutputStatusChangedIxrinixExchangeMessage(Action<QuatezaOutputInfo> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The QuatezaOutputInfo passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public OutputStatusChangedIxrinixExchangeMessage(QuatezaOutputInfo payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for OutputStatusChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public OutputStatusChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is a single output info, not a list, so each message describes one
            // output.
            return "OutputStatusChanged";
        }
    }
}
