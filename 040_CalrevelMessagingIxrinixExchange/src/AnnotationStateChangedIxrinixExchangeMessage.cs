using System;
using System.Linq;
using Fix.Network.Wcf.Common.Common;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_AnnotationStateChangedIxrinixExchangeMessage.cs
     * AnnotationStateChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when the annotation state has changed in Ixrinix.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnAnnotationStateChanged"/>
    public class AnnotationStateChangedIxrinixExchangeMessage : StringDataFanoutMessage<AnnotationState>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public AnnotationStateChangedIxrinixExchangeMessage(Action<AnnotationState> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Construtor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The AnnotationState passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public AnnotationStateChangedIxrinixExchangeMessage(AnnotationState payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for AnnotationStateChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public AnnotationStateChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The returned name is how a received message is matched to its type, so sender and
            // listener must return identical strings. Renaming it on one side stops delivery.
            return "AnnotationStateChanged";
        }
    }
}
