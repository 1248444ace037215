/*
 * Active while we view a connected presenter handed over by ConnectingSharingState. On entry it
 * subscribes to local drawing status and to presenter events, joins the presenter, and tells the
 * context that viewing has begun. Local whiteboard and annotation changes are forwarded to the
 * presenter. The presenter's changes are reported to the context, and the latest whiteboard state
 * is cached. A presenter disconnect reports a failed connection and falls back to
 * WaitingSharingState.
 */
namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    public class ViewingSharingState : SharingStateBase
    {
        /// <summary>
        /// Owned by this state after the handoff and released to the presenter factory in
        /// DoExitingState.
        /// </summary>
        private readonly IPresenter _presenter;
        private readonly IViewingInfo _viewingInfo;
        /// <summary>
        /// Last whiteboard state the presenter reported. It holds the enum's default until the
        /// first report arrives.
        /// </summary>
        private WhiteboardSharingState _whiteboardSharingState;

        public ViewingSharingState(ISharingStateContext sharingStateContext, StateDependencies stateDependencies,
            IPresenter presenter, IViewingInfo viewingInfo)
            : base(sharingStateContext, stateDependencies)
        {
            _presenter = presenter;
            _viewingInfo = viewingInfo;
        }

        public override void EnteredState()
        {
            StateDependencies.DrawingStatusSource.WhiteboardStatusChanged += DrawingStatusSourceOnWhiteboardStatusChanged;
            StateDependencies.DrawingStatusSource.AnnotationStatusChanged += DrawingStatusSourceOnAnnotationStatusChanged;
            _presenter.WhiteboardSharingStateChanged += PresenterOnWhiteboardSharingStateChanged;
            _presenter.AnnotationSharingStateChanged += PresenterOnAnnotationSharingStateChanged;
            _presenter.Disconnected += PresenterOnDisconnected;

            // Join is called only after all handlers are attached, so they are in place for
            // whatever the presenter raises next.
            _presenter.Join();

            SharingStateContext.OnViewingStarting(_viewingInfo);
        }

        protected override void DoExitingState()
        {
            StateDependencies.DrawingStatusSource.WhiteboardStatusChanged -= DrawingStatusSourceOnWhiteboardStatusChanged;
            StateDependencies.DrawingStatusSource.AnnotationStatusChanged -= DrawingStatusSourceOnAnnotationStatusChanged;
            StateDependencies.PresenterFactory.Release(_presenter);
        }

        public override WhiteboardSharingState WhiteboardState
        {
            // Overrides the base wrong-call default, so querying this state is valid and returns
            // the cached value.
            get { return _whiteboardSharingState; }
        }

        public override void View(IViewingInfo viewingInfo)
        {
            // Switching to another presenter goes back through ConnectingSharingState. This
            // presenter is released when this state exits.
            SharingStateContext.SetSharingState(new ConnectingSharingState(SharingStateContext, StateDependencies, viewingInfo));
        }

        public override void Present()
        {
            SharingStateContext.SetSharingState(new PresentingSharingState(SharingStateContext, StateDependencies));
        }

        private void DrawingStatusSourceOnWhiteboardStatusChanged(WhiteboardSharingState whiteboardSharingState)
        {
            // Our local whiteboard edits are sent to the presenter rather than to the context.
            Scheduler.Schedule(() => _presenter.WhiteboardChanged(whiteboardSharingState),
                null, null, "DrawingStatusSourceOnWhiteboardStatusChanged");
        }

        private void DrawingStatusSourceOnAnnotationStatusChanged(AnnotationSharingState annotationSharingState)
        {
            Scheduler.Schedule(() => _presenter.AnnotationChanged(annotationSharingState),
                null, null, "DrawingStatusSourceOnAnnotationStatusChanged");
        }

        private void PresenterOnAnnotationSharingStateChanged(AnnotationSharingState annotationSharingState)
        {
            Scheduler.Schedule(() =>
            {
                Log.Debug("Annotation Sharing State changed to {0}", annotationSharingState);
                SharingStateContext.OnAnnotationSharingStateChanged(annotationSharingState);
            },
            null, null, "PresenterOnAnnotationSharingStateChanged");
        }

        private void PresenterOnWhiteboardSharingStateChanged(WhiteboardSharingState whiteboardSharingState)
        {
            Scheduler.Schedule(() =>
            {
                Log.Debug("Whiteboard Sharing State Changed to {0}", whiteboardSharingState);
                // Cached inside the scheduled work, so WhiteboardState returns the presenter's
                // latest value.
                _whiteboardSharingState = whiteboardSharingState;

                SharingStateContext.OnWhiteboardChanged(whiteboardSharingState);
            },
            null, null, "PresenterOnWhiteboardSharingStateChanged");
        }

        private void PresenterOnDisconnected()
        {
            Scheduler.Schedule(() =>
            {
                // The context is told which presenter was lost before the state falls back to
                // waiting, matching the failure path in ConnectingSharingState.
                SharingStateContext.OnCantConnectToPresenter(_viewingInfo);
                SharingStateContext.SetSharingState(new WaitingSharingState(SharingStateContext, StateDependencies));
            },
            null, null, "PresenterOnDisconnected");
        }
    }
}
