using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_DuplicationStateChangedIxrinixExchangeMessage.cs
     * DuplicationStateChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when the duplication state is changed.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    public class DuplicationStateChangedIxrinixExchangeMessage : StringDataFanoutMessage<Boolean>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public DuplicationStateChangedIxrinixExchangeMessage(Action<Boolean> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The new duplication state passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public DuplicationStateChangedIxrinixExchangeMessage(Boolean payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for DuplicationStateChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public DuplicationStateChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the new duplication state as a bool.
            return "DuplicationStateChanged";
        }
    }
}
