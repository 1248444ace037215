using System;

namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    /// <summary>
    /// Local drawing tools' current status and change notifications.
    /// </summary>
    public interface IDrawingStatusSource
    {
        event Action<WhiteboardSharingState> WhiteboardStatusChanged;

        WhiteboardSharingState WhiteboardStatus { get; }
        AnnotationSharingState AnnotationStatus { get; }
        event Action<AnnotationSharingState> AnnotationStatusChanged;
    }
}
