namespace Calrevel.Quateza.Meeting.Presenter
{
    #region Using Directives

    using System;

    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState.SharingState;

    #endregion

    /// <summary>
    /// Viewer-side handle for the presenter we view, over its peer; the counterpart of
    /// RabbitViewer on the presenter's unit.
    /// </summary>
    public class RabbitPresenter : IPresenter
    {
        public event Action<WhiteboardSharingState> WhiteboardSharingStateChanged = (a) => { };

        public event Action<AnnotationSharingState> AnnotationSharingStateChanged = (a) => { };

        public event Action<CheckPresentingConnectionResult> ConnectionResult = (a) => { };

        public event Action Disconnected = () => { };

        private readonly IPeer _presenter;

        public IPeer Presenter => _presenter;

        public RabbitPresenter(IPeer peer)
        {
            _presenter = peer;
        }

        /// <summary>
        /// Handlers are attached here rather than in the constructor, so events fire only after the
        /// caller has subscribed and called this.
        /// </summary>
        public void StartRaisingEvents()
        {
            // A dropped connection and an explicit Disconnect command both raise Disconnected.
            _presenter.Disconnected += () => Disconnected();

            _presenter.Register(new Command.Disconnect(), () => Disconnected());
            _presenter.Register<CheckPresentingConnectionResult>(new Command.CheckPresentingConnection(), r => ConnectionResult(r));
            _presenter.Register<WhiteboardSharingState>(new Command.WhiteboardSharingStateChanged(), s => WhiteboardSharingStateChanged(s));
            _presenter.Register<AnnotationSharingState>(new Command.AnnotationSharingStateChanged(), s => AnnotationSharingStateChanged(s));
        }

        public void Join()
        {
            _presenter.Send(new Command.JoinPresentation());
        }

        public void WhiteboardChanged(WhiteboardSharingState whiteboardState)
        {
            _presenter.Send(new Command.WhiteboardSharingStateChanged { Data = whiteboardState });
        }

        public void AnnotationChanged(AnnotationSharingState annotationState)
        {
            _presenter.Send(new Command.AnnotationSharingStateChanged { Data = annotationState });
        }

        public void Disconnect()
        {
            _presenter.Send(new Command.Disconnect());
        }
    }
}
