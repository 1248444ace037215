/*
 * A meeting participant with an identifier, a settable status and a copy operation.
 */
namespace FENVAVEL.Meeting
{
    public interface IMeetingMember
    {
        object Id { get; }

        MeetingMemberStatus CurrentStatus { get; set; }

        IMeetingMember Copy();
    }
}
