using System;

namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    /// <summary>
    /// Connection to the presenter we view; hook its events before StartRaisingEvents.
    /// </summary>
    public interface IPresenter
    {
        event Action<WhiteboardSharingState> WhiteboardSharingStateChanged;
        event Action<AnnotationSharingState> AnnotationSharingStateChanged;
        event Action<CheckPresentingConnectionResult> ConnectionResult;
        event Action Disconnected;

        void StartRaisingEvents();
        void Join();
        void WhiteboardChanged(WhiteboardSharingState whiteboardState);
        void AnnotationChanged(AnnotationSharingState annotationState);
    }
}
