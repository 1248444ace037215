namespace FENVAVEL.Meeting
{
    /// <summary>
    /// Each member's state, which rosters compare by.
    /// </summary>
    public enum MeetingMemberStatus
    {
        Hosting,
        Invited,
        Accepted,
        Presenting,
        Rejected,
        NoLicense,
        Disconnected
    }
}
