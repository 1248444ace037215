using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_InputRemovedIxrinixExchangeMessage.cs
     * InputRemovedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when an input is removed from the wall.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnInputRemoved"/>
    public class InputRemovedIxrinixExchangeMessage : StringDataFanoutMessage<Guid>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public InputRemovedIxrinixExchangeMessage(Action<Guid> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The input ID of the removed input.</param>
        /// <since>ARK_REL_3_2</since>
        public InputRemovedIxrinixExchangeMessage(Guid payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for InputRemovedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public InputRemovedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is only the Guid of the removed input.
            return "InputRemoved";
        }
    }
}
