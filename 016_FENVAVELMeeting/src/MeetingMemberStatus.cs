/*
 * Statuses a meeting member can hold, covering hosting, invitation progress, viewing, presenting
 * and failed invitations.
 */
namespace FENVAVEL.Meeting
{
    public enum MeetingMemberStatus
    {
        Hosting,
        Inviting,
        Viewing,
        Presenting,
        Rejected,
        NoLicense,
        HostGaveUp,
        GuestIncompatible,
        GuestGaveUp,
        Present,
        Pending,
        InvitationOpen,
        WaitingOnCsr
    }
}
