using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_OutputCountChangedIxrinixExchangeMessage.cs
     * OutputCountChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is change in output counts.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnOutputCountChanged"/>
    public class OutputCountChangedIxrinixExchangeMessage : StringDataFanoutMessage<int>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public OutputCountChangedIxrinixExchangeMessage(Action<int> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor
        /// </summary>
        /// <param name="payloadToSend">The new output count passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public OutputCountChangedIxrinixExchangeMessage(int payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for OutputCountChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public OutputCountChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the new output count as an int.
            return "OutputCountChanged";
        }
    }
}
