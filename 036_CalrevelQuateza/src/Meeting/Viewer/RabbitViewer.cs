/*
 * Adapts an IPeer to the viewer role in both directions. StartRaisingEvents links the peer's
 * Disconnected event and the incoming Disconnect, JoinPresentation and sharing-state commands to
 * this class's events. The remaining methods send the matching commands to the remote side,
 * carrying their argument as Data.
 */
namespace Calrevel.Quateza.Meeting.Viewer
{
    #region Using Directives

    using System;

    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState.SharingState;

    using IViewer = FENVAVEL.Meeting.MembershipState.SharingState.IViewer;

    #endregion

    public class RabbitViewer : IViewer
    {
        public event Action Join = () => { };

        public event Action<WhiteboardSharingState> WhiteboardChanged = (a) => { };

        public event Action<AnnotationSharingState> AnnotationChanged = (a) => { };

        public event Action Left = () => { };

        private readonly IPeer _viewer;

        public IPeer Peer => _viewer;

        public RabbitViewer(IPeer peer)
        {
            _viewer = peer;
        }

        /// <summary>
        /// No peer messages reach the events until this runs; each call adds another Disconnected
        /// handler, so calling it twice raises Left twice per disconnect.
        /// </summary>
        public void StartRaisingEvents()
        {
            _viewer.Disconnected += () => Left();

            // Left is passed as a delegate value, so only the handlers present at this moment are
            // captured; subscribers added to Left later are not called on a Disconnect command.
            _viewer.Register(new Command.Disconnect(), Left);
            _viewer.Register(new Command.JoinPresentation(), () => Join());

            _viewer.Register<WhiteboardSharingState>(
                new Command.WhiteboardSharingStateChanged(), s => WhiteboardChanged(s));
            _viewer.Register<AnnotationSharingState>(new Command.AnnotationSharingStateChanged(), s => AnnotationChanged(s));
        }

        public void Disconnect()
        {
            _viewer.Send(new Command.Disconnect());
        }

        public void ConnectionResult(CheckPresentingConnectionResult viewingRequestResponse)
        {
            _viewer.Send(new Command.CheckPresentingConnection { Data = viewingRequestResponse });
        }

        public void WhiteboardSharingStateChanged(WhiteboardSharingState whiteboardStatus)
        {
            _viewer.Send(new Command.WhiteboardSharingStateChanged { Data = whiteboardStatus });
        }

        public void AnnotationSharingStateChanged(AnnotationSharingState annotationStatus)
        {
            _viewer.Send(new Command.AnnotationSharingStateChanged { Data = annotationStatus });
        }
    }
}
