/*
 * Two enums that list the possible answers to a meeting request and the kinds of request. Each
 * response member carries a Description attribute with its camel-case text form.
 */
using System.ComponentModel;

namespace Fix.RemoteSite
{
    public enum MeetingRequestResponse
    {
        [Description("notResponded")]
        NotResponded,
        [Description("accepted")]
        Accepted,
        [Description("rejected")]
        Rejected,
        [Description("notConnected")]
        NotConnected,
        [Description("noLicense")]
        NoLicense,
        [Description("pending")]
        Pending,
        [Description("none")]
        None,
        [Description("timedOut")]
        TimedOut,
        [Description("waitingOnCsr")]
        WaitingOnCsr,
        /// <summary>
        /// The name the external API reads for an accepted member.
        /// </summary>
        Success = Accepted,
    }

    public enum MeetingRequestType
    {
        Invitation = 0,
        GuestRequestingToPresent = 2,
        HostRequestingGuestToPresent = 3,
        // The names the meeting server raises requests under.
        MeetingInvitation = Invitation,
        GuestRequestedToPresent = GuestRequestingToPresent,
        HostRequestedToPresent = HostRequestingGuestToPresent,
    }
}
