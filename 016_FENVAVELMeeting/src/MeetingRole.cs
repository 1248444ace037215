/*
 * Roles a participant can hold, reported by role events and queries.
 */
namespace FENVAVEL.Meeting
{
    public enum MeetingRole
    {
        None,
        Host,
        Presenter,
        Guest,
        Temp
    }
}
