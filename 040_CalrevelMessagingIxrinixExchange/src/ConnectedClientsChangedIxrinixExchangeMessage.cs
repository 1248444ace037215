using System;
using System.Collections.Generic;
using System.Linq;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_ConnectedClientsChangedIxrinixExchangeMessage.cs
     * ConnectedClientsChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when the connected clients have changed in Ixrinix.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sneding.IIxrinixExchangeCallback.OnConnectedClientsChanged"/>
    public class ConnectedClientsChangedIxrinixExchangeMessage : StringDataFanoutMessage<ConnectedClientsChangedIxrinixExchangeMessage.Args>,
        IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Arguments for <see cref="ConnectedClientsChangedIxrinixExchangeMessage"/>
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public class Args
        {
            /// <summary>
            /// The members of meetings.
            /// </summary>
            /// <since>ARK_REL_3_2</since>
            public List<MeetingMember> Members { get; set; }

            /// <summary>
            /// The connected client changing.
            /// </summary>
            /// <since>ARK_REL_3_2_SP_1</since>
            public bool IsChangingPresenterAllowed { get; set; }
        }

        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public ConnectedClientsChangedIxrinixExchangeMessage(Action<Args> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="members">The members of the meeting passed from WB.</param>
        /// <param name="isChangingPresenterAllowed">Whether changing the presenter is allowed.</param>
        /// <since>ARK_REL_3_2</since>
        public ConnectedClientsChangedIxrinixExchangeMessage(List<MeetingMember> members, bool isChangingPresenterAllowed) : base(new Args { Members = members, IsChangingPresenterAllowed = isChangingPresenterAllowed}) { }

        /// <summary>
        /// Constructor for ConnectedClientsChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public ConnectedClientsChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // Args bundles the member list with the presenter-change flag, so both always arrive
            // together in a single delivery.
            return "ConnectedClientsChanged";
        }
    }
}
