/*
 * Makes viewers from inbound handshakes and releases them: Make accepts only a Handshake, asks the
 * peer factory for a peer from it and wraps the peer in a RabbitViewer, while Release disconnects
 * a RabbitViewer and returns its peer.
 */
namespace Calrevel.Quateza.Meeting.Viewer
{
    #region Using Directives

    using Calrevel.Quateza.Common;

    using System;

    using FENVAVEL.Logging;
    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState.SharingState;

    using Fix.RemoteSite;
    using Calrevel.Messaging;

    #endregion

    public class RabbitViewerFactory : IFactory<IRemoteViewerInfo, IViewer>
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(RabbitViewerFactory));

        private readonly IPeerFactory _peerFactory;

        public RabbitViewerFactory(IPeerFactory peerFactory)
        {
            _peerFactory = peerFactory;
        }

        public IViewer Make(IRemoteViewerInfo input)
        {
            var handshakeRequest = input as Handshake;

            if (handshakeRequest != null)
            {
                return new RabbitViewer(_peerFactory.Make(handshakeRequest));
            }

            Log.Error("Passed incorrect IRemoteViewerInfo: {0}", input);
            // Any other info type is logged and rejected with an ArgumentException, unlike
            // Release, which only logs a wrong type.
            throw new ArgumentException();
        }

        public void Release(IViewer item)
        {
            // A null viewer is ignored without logging.
            if (item == null)
            {
                return;
            }

            var remoteSiteClientPeer = item as RabbitViewer;

            if (remoteSiteClientPeer == null)
            {
                Log.Warn("Incorrect IViewer passed to Release: {0}", item);
                return;
            }

            remoteSiteClientPeer.Disconnect();
            _peerFactory.Release(remoteSiteClientPeer.Peer);
        }
    }
}
