using System;

namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    /// <summary>
    /// Presenter-side handle for one connected viewer; hook its events before StartRaisingEvents.
    /// </summary>
    public interface IViewer
    {
        event Action Join;
        event Action<WhiteboardSharingState> WhiteboardChanged;
        event Action<AnnotationSharingState> AnnotationChanged;
        event Action Left;

        void StartRaisingEvents();
        /// <summary>
        /// Answer to the viewer's connect request: Successful if presenting, otherwise
        /// NotPresenting.
        /// </summary>
        void ConnectionResult(CheckPresentingConnectionResult viewingRequestResponse);
        void WhiteboardSharingStateChanged(WhiteboardSharingState whiteboardStatus);
        void AnnotationSharingStateChanged(AnnotationSharingState annotationStatus);
    }
}
