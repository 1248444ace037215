/*
 * Answers passed back through the callback of the host-invitation event.
 */
namespace FENVAVEL.Meeting
{
    public enum InvitationResponse
    {
        Accept,
        RejectUserCancelled,
        NoLicense,
        RejectContactingServer
    }
}
