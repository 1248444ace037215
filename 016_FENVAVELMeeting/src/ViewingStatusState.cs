/*
 * Connection and response states that a viewing session can report.
 */
namespace FENVAVEL.Meeting
{
    public enum ViewingStatusState
    {
        Connecting,
        Connected,
        NotConnected,
        DisconnectedFromPresenter,
        Accepted,
        Rejected,
        Error
    }
}
