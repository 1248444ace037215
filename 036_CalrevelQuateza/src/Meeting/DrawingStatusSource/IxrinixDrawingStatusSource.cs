/*
 * Mirrors a whiteboard's visibility and annotation state as sharing states: it subscribes to the
 * whiteboard's two change events, maps each reported value to On or Off, stores it in the matching
 * property and raises the matching changed event.
 */
namespace Calrevel.Quateza.Meeting.DrawingStatusSource
{
    #region Using Directives

    using System;

    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState.SharingState;

    using Fix.Jalvera.Quateza.Common;
    using Fix.Jalvera.Quateza.Common.Meetings;

    #endregion

    public class IxrinixDrawingStatusSource : IDrawingStatusSource
    {
        /// <summary>
        /// Starting with an empty handler lets the setters raise the event without a null check,
        /// even when nobody has subscribed.
        /// </summary>
        public event Action<WhiteboardSharingState> WhiteboardStatusChanged = (a) => { };

        public event Action<AnnotationSharingState> AnnotationStatusChanged = (a) => { };

        public WhiteboardSharingState WhiteboardStatus { get; private set; }

        public AnnotationSharingState AnnotationStatus { get; private set; }

        public IxrinixDrawingStatusSource(IWhiteboard whiteboard)
        {
            whiteboard.VisibilityChanged += this.SetWhiteboard;
            whiteboard.AnnotationStateChanged += this.SetAnnotation;

            // set the initial state
            this.SetWhiteboard(whiteboard.IsVisible);
            // These initial calls also raise the changed events, but during construction only the
            // empty default handlers can receive them.
            this.SetAnnotation(whiteboard.AnnotationState);
        }

        private void SetWhiteboard(bool isVisible)
        {
            this.WhiteboardStatus = isVisible ? WhiteboardSharingState.On : WhiteboardSharingState.Off;
            this.WhiteboardStatusChanged(this.WhiteboardStatus);
        }

        private void SetAnnotation(AnnotationState annotationState)
        {
            // Only AnnotationOn maps to On; every other annotation state reports Off.
            this.AnnotationStatus = annotationState == AnnotationState.AnnotationOn
                                        ? AnnotationSharingState.On
                                        : AnnotationSharingState.Off;
            this.AnnotationStatusChanged(this.AnnotationStatus);
        }
    }
}
