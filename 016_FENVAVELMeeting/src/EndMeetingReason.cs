namespace FENVAVEL.Meeting
{
    /// <summary>
    /// Why the session ended for this client.
    /// </summary>
    public enum EndMeetingReason
    {
        MeetingEnded,
        RemovedFromMeeting,
        CantConnectToPresenter
    }
}
