using System;
using System.Collections.Generic;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_MeetingMemberUpdateIxrinixExchangeMessage.cs
     * MeetingMemberUpdateIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when meeting members are changed in Ixrinix.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnMeetingMemberUpdate"/>
    public class MeetingMemberUpdateIxrinixExchangeMessage : StringDataFanoutMessage<List<MeetingMember>>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public MeetingMemberUpdateIxrinixExchangeMessage(Action<List<MeetingMember>> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">List of current meeting members.</param>
        /// <since>ARK_REL_3_2</since>
        public MeetingMemberUpdateIxrinixExchangeMessage(List<MeetingMember> payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for MeetingMemberUpdateIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public MeetingMemberUpdateIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The spelling "Memeber" is part of the wire name. Both ends must use it character for
            // character, or messages stop matching.
            return "MeetingMemeberUpdate";
        }
    }
}
