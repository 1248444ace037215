using System;
using System.Collections.Generic;
using System.Linq;
using Fix.RemoteSite;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_RemoteSiteListChangedIxrinixExchangeMessage.cs
     * RemoteSiteListChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when remote site list has changed in Ixrinix.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnRemoteSiteListChanged"/>
    public class RemoteSiteListChangedIxrinixExchangeMessage :  StringDataFanoutMessage<List<RemoteSite>>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public RemoteSiteListChangedIxrinixExchangeMessage(Action<List<RemoteSite>> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The new remote site list passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public RemoteSiteListChangedIxrinixExchangeMessage(List<RemoteSite> payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for RemoteSiteListChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public RemoteSiteListChangedIxrinixExchangeMessage(){ }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the new remote site list as a whole.
            return "RemoteSiteListChanged";
        }
    }
}
