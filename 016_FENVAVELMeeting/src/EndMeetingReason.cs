/*
 * Reasons carried by the meeting-ended event to say why a meeting ended.
 */
namespace FENVAVEL.Meeting
{
    public enum EndMeetingReason
    {
        Unknown,
        MeetingEndedByHost,
        RemovedByHost,
        PresenterConnectionFailed
    }
}
