/*
 * One state of the sharing state machine: presenting, viewing a presenter, and handling incoming
 * viewers.
 */
namespace FENVAVEL.Meeting.MembershipState
{
    public interface ISharingState
    {
        WhiteboardSharingState WhiteboardState { get; }

        void Present();
        void View(IViewingInfo viewingInfo);
        void ViewerConnected(IRemoteViewerInfo remoteViewerInfo);

        void EnteredState();
        void ExitingState();

        MeetingRole GetMeetingRole();
    }
}
