/*
 * Accept or reject answer to a request to start presenting.
 */
namespace FENVAVEL.Meeting
{
    public enum PresentingRequestResponse
    {
        Accept,
        Reject
    }
}
