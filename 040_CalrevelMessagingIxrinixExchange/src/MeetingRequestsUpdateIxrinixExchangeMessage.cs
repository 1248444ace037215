using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_MeetingRequestsUpdateIxrinixExchangeMessage.cs
     * MeetingRequestsUpdateIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when meeting requests changed in WB.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnMeetingRequestsUpdate"/>
    public class MeetingRequestsUpdateIxrinixExchangeMessage : StringDataFanoutMessage<List<MeetingRequest>>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public MeetingRequestsUpdateIxrinixExchangeMessage(Action<List<MeetingRequest>> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">New List of MeetingRequests.</param>
        /// <since>ARK_REL_3_2</since>
        public MeetingRequestsUpdateIxrinixExchangeMessage(List<MeetingRequest> payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for MeetingRequestsUpdateIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public MeetingRequestsUpdateIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the new list of meeting requests as a whole.
            return "MeetingRequestsUpdate";
        }
    }
}
