using System;
using System.Collections.Generic;
using Calrevel.Messaging.Fanout.FanoutMessage;
using System.Drawing;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_InputsMovedIxrinixExchangeMessage.cs
     * InputsMovedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when an inputs are moved (eg. via drag and drop).
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnInputsMoved"/>
    public class InputsMovedIxrinixExchangeMessage : StringDataFanoutMessage<List<Tuple<Guid, Rectangle>>>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public InputsMovedIxrinixExchangeMessage(Action<List<Tuple<Guid, Rectangle>>> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">Bounds of the inputs being moved in ScreenMap coordinates.</param>
        /// <since>ARK_REL_3_2</since>
        public InputsMovedIxrinixExchangeMessage(List<Tuple<Guid, Rectangle>> payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for InputsMovedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public InputsMovedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // Each tuple pairs an input ID with its new bounds, so several inputs can move in a
            // single message.
            return "InputsMoved";
        }
    }
}
