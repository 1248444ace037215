/*
 * Runs while we present. On entry it listens to the local drawing status source and reports fresh
 * presenting info to the context. Each connecting viewer is made by the viewer factory, tracked in
 * _viewers, told the connection succeeded and then kept in sync. Whiteboard and annotation changes
 * from the local source go to every viewer, while changes from a viewer go to every viewer and
 * also to the context. Event handlers do their work through Scheduler.
 */
using System.Collections.Generic;

namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    public class PresentingSharingState : SharingStateBase
    {
        /// <summary>
        /// Every viewer made here. Each one is released either when it leaves or when this state
        /// exits.
        /// </summary>
        private readonly List<IViewer> _viewers;

        public PresentingSharingState(ISharingStateContext sharingStateContext, StateDependencies stateDependencies)
            : base(sharingStateContext, stateDependencies)
        {
            _viewers = new List<IViewer>();
        }

        public override void EnteredState()
        {
            StateDependencies.DrawingStatusSource.WhiteboardStatusChanged += DrawingStatusSourceOnWhiteboardStatusChanged;
            StateDependencies.DrawingStatusSource.AnnotationStatusChanged += DrawingStatusSourceOnAnnotationStatusChanged;

            // Presenting info is made fresh on each entry and passed to the context to announce
            // that presenting has started.
            var presentingInfo = StateDependencies.PresentingInfoFactory.Make();
            SharingStateContext.OnPresentingStarting(presentingInfo);
        }

        protected override void DoExitingState()
        {
            StateDependencies.DrawingStatusSource.WhiteboardStatusChanged -= DrawingStatusSourceOnWhiteboardStatusChanged;
            StateDependencies.DrawingStatusSource.AnnotationStatusChanged -= DrawingStatusSourceOnAnnotationStatusChanged;

            // Viewers still listed at exit are released here. Those that left were already removed
            // and released in ViewerOnLeft.
            foreach (var viewer in _viewers)
            {
                StateDependencies.ViewerFactory.Release(viewer);
            }
        }

        public override void View(IViewingInfo viewingInfo)
        {
            SharingStateContext.SetSharingState(new ConnectingSharingState(SharingStateContext, StateDependencies, viewingInfo));
        }

        public override MeetingRole GetMeetingRole()
        {
            return MeetingRole.Presenter;
        }

        public override void ViewerConnected(IRemoteViewerInfo remoteViewerInfo)
        {
            IViewer viewer = StateDependencies.ViewerFactory.Make(remoteViewerInfo);
            _viewers.Add(viewer);

            // The lambdas capture this particular viewer, so Join and Left, which carry no
            // argument, still know which viewer raised them.
            viewer.Join += () => ViewerOnJoined(viewer);
            viewer.WhiteboardChanged += ViewerOnWhiteboardChanged;
            viewer.AnnotationChanged += ViewerOnAnnotationChanged;
            viewer.Left += () => ViewerOnLeft(viewer);
            // Handlers are attached before StartRaisingEvents, and the Successful result is sent
            // last. It tells the viewer this side is presenting, whereas the base state answers
            // NotPresenting.
            viewer.StartRaisingEvents();
            viewer.ConnectionResult(CheckPresentingConnectionResult.Successful);
        }

        private void ViewerOnJoined(IViewer viewer)
        {
            Scheduler.Schedule(() =>
            {
                // The status is read when the scheduled work runs, not when Join fired, so a newly
                // joined viewer gets the latest whiteboard and annotation state.
                viewer.WhiteboardSharingStateChanged(StateDependencies.DrawingStatusSource.WhiteboardStatus);
                viewer.AnnotationSharingStateChanged(StateDependencies.DrawingStatusSource.AnnotationStatus);
            },
            null, null, "ViewerOnJoined");
        }

        private void ViewerOnWhiteboardChanged(WhiteboardSharingState whiteboardSharingState)
        {
            Scheduler.Schedule(() =>
            {
                // A viewer's change is echoed to all viewers, including the one that sent it, and
                // is then reported to the context.
                NotifyViewersOfWhiteboardChanged(whiteboardSharingState);
                SharingStateContext.OnWhiteboardChanged(whiteboardSharingState);
            }, 
            null, null, "ViewerOnWhiteboardChanged");
        }

        private void ViewerOnAnnotationChanged(AnnotationSharingState annotationSharingState)
        {
            Scheduler.Schedule(() =>
            {
                NotifyViewersOfAnnotationChanged(annotationSharingState);
                SharingStateContext.OnAnnotationSharingStateChanged(annotationSharingState);
            },
            null, null, "ViewerOnAnnotationChanged");
        }

        private void ViewerOnLeft(IViewer viewer)
        {
            Scheduler.Schedule(() =>
            {
                // Removed from the list before release, so later broadcasts skip it.
                _viewers.Remove(viewer);
                StateDependencies.ViewerFactory.Release(viewer);
            }, 
            null, null, "ViewerOnLeft");
        }

        private void DrawingStatusSourceOnAnnotationStatusChanged(AnnotationSharingState annotationSharingState)
        {
            // Local annotation changes go only to viewers. The context is not told, unlike changes
            // that come from a viewer.
            Scheduler.Schedule(() => NotifyViewersOfAnnotationChanged(annotationSharingState), 
                null, null, "DrawingStatusSourceOnAnnotationStatusChanged");
        }

        private void DrawingStatusSourceOnWhiteboardStatusChanged(WhiteboardSharingState whiteboardSharingState)
        {
            Scheduler.Schedule(() => NotifyViewersOfWhiteboardChanged(whiteboardSharingState), 
                null, null, "DrawingStatusSourceOnWhiteboardStatusChanged");
        }

        private void NotifyViewersOfWhiteboardChanged(WhiteboardSharingState whiteboardSharingState)
        {
            foreach (var viewer in _viewers)
            {
                viewer.WhiteboardSharingStateChanged(whiteboardSharingState);
            }
        }

        private void NotifyViewersOfAnnotationChanged(AnnotationSharingState annotationSharingState)
        {
            foreach (var viewer in _viewers)
            {
                viewer.AnnotationSharingStateChanged(annotationSharingState);
            }
        }
    }
}
