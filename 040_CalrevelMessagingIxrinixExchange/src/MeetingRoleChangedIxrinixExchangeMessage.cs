using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza.Common.Meetings;
using ConejoCore.Args;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_MeetingRoleChangedIxrinixExchangeMessage.cs
     * MeetingRoleChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when meeting role changed in Ixrinix.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="FENVAVEL.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnMeetingRoleChanged"/>
    public class MeetingRoleChangedIxrinixExchangeMessage : StringDataFanoutMessage<MeetingRoleArgs>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public MeetingRoleChangedIxrinixExchangeMessage(Action<MeetingRoleArgs> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The new meeting role passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public MeetingRoleChangedIxrinixExchangeMessage(MeetingRole payloadToSend) : base(GetArgs(payloadToSend)) { }

        /// <summary>
        /// Constructor for MeetingRoleChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public MeetingRoleChangedIxrinixExchangeMessage() { }

        private static MeetingRoleArgs GetArgs(MeetingRole role)
        {
            // Sends the role both as its integer value and as its enum name. For example, a role
            // whose value is 2 goes out as 2 together with that role's name text.
            return new MeetingRoleArgs { RoleTypeID = (int)role, RoleTypeString = role.ToString() };
        }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // Receivers get the role args, not the enum itself.
            return "MeetingRoleChanged";
        }
    }
}
