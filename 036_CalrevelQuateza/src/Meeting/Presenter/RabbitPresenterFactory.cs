/*
 * Turns viewing info into presenters by asking a peer factory for a connection. Make accepts only
 * RabbitViewingAndPresentingInfo, requests a peer with its connection info, external flag and a
 * viewing-presenter connection, and wraps a connected peer in a RabbitPresenter. Release
 * disconnects the presenter and returns its peer to the same peer factory.
 */
namespace Calrevel.Quateza.Meeting.Presenter
{
    #region Using Directives

    using System;

    using FENVAVEL.Logging;
    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState.SharingState;

    using Calrevel.Quateza.Meeting.Acceptors.Connections;
    using Calrevel.Quateza.Meeting.ViewingInfo;

    #endregion

    public class RabbitPresenterFactory : IPresenterFactory
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(RabbitPresenterFactory));

        private readonly IPeerFactory _peerFactory;

        public RabbitPresenterFactory(IPeerFactory peerFactory)
        {
            _peerFactory = peerFactory;
        }

        public void Make(IViewingInfo input, Action<PresenterFactoryResult, IPresenter> makeCallback)
        {
            var presenterInput = input as RabbitViewingAndPresentingInfo;

            // With any other info type the error is logged and makeCallback is never invoked, so
            // the caller receives no result at all.
            if (presenterInput == null)
            {
                Log.Error("Incorrect IViewingInfo passed to factory: {0}", input);
                return;
            }

            _peerFactory.Make(
                presenterInput.ConnectionInfo,
                presenterInput.IsExternal,
                new ViewingPresenterConnection(),
                (peerFactoryResult, peer) =>
                    {
                        // NotConnected and IncompatibleVersion both map to MakeFailed and Error
                        // maps to MakeError; any other peer result produces no callback.
                        switch (peerFactoryResult)
                        {
                            case PeerFactoryResult.Connected:
                                makeCallback(PresenterFactoryResult.Made, new RabbitPresenter(peer));
                                break;
                            case PeerFactoryResult.NotConnected:
                            case PeerFactoryResult.IncompatibleVersion:
                                makeCallback(PresenterFactoryResult.MakeFailed, null);
                                break;
                            case PeerFactoryResult.Error:
                                makeCallback(PresenterFactoryResult.MakeError, null);
                                break;
                        }
                    });
        }

        public void Release(IPresenter item)
        {
            // Null is ignored silently, while a wrong type is logged as a warning.
            if (item == null)
            {
                return;
            }

            var presenter = item as RabbitPresenter;

            if (presenter == null)
            {
                Log.Warn("Incorrect IPresenter passed to factory to release: {0}", item);
                return;
            }

            // The presenter disconnects while its peer is still held, before the peer factory
            // releases that peer.
            presenter.Disconnect();
            _peerFactory.Release(presenter.Presenter);
        }
    }
}
