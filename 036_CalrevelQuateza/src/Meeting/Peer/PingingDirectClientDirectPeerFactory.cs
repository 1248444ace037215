/*
 * Builds and tears down pinging direct peers on top of a direct-client factory. The outbound Make
 * passes connection details to the client factory, which answers through a callback, and
 * translates its creation result into a peer-factory result, handing over a peer only on
 * Connected. The inbound Make builds a peer directly from a handshake. Every peer it builds is
 * started before it is returned, so Release must stop it, unregister it and hand its client back
 * to the client factory.
 */
namespace Calrevel.Quateza.Meeting.Peer
{
    #region Using Directives

    using System;

    using FENVAVEL.Concurrency;
    using FENVAVEL.Logging;

    using ConejoCore;

    using Calrevel.Messaging;

    #endregion

    public class PingingDirectClientDirectPeerFactory : IPeerFactory
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(PingingDirectClientDirectPeerFactory));

        private readonly IDirectServer _directServer;

        private readonly IDirectClientFactory _directClientFactory;

        private readonly ITimerFactory _timerFactory;

        private readonly int _meetingSecondsBetweenPings;

        public PingingDirectClientDirectPeerFactory(
            IDirectServer directServer,
            IDirectClientFactory directClientFactory,
            ITimerFactory timerFactory,
            int meetingSecondsBetweenPings)
        {
            _directServer = directServer;
            _directClientFactory = directClientFactory;
            _timerFactory = timerFactory;
            _meetingSecondsBetweenPings = meetingSecondsBetweenPings;
        }

        #region IPeerFactory Members

        public void Make(
            ConnectionInfo remoteConnectionInfo,
            bool isExternal,
            Connection connectionName,
            Action<PeerFactoryResult, IPeer> callback)
        {
            _directClientFactory.Make(
                remoteConnectionInfo,
                isExternal,
                connectionName,
                (result, client, connectionId) =>
                    {
                        Log.Debug("Creation Result: {0}", result);
                        // Connected is the only outcome that yields a peer; any unlisted creation
                        // result is reported as Error with a null peer.
                        switch (result)
                        {
                            case DirectClientCreationResult.Connected:
                                callback(
                                    PeerFactoryResult.Connected,
                                    MakePingingRabbitDirectPeer(client, connectionId));
                                break;
                            case DirectClientCreationResult.NotConnected:
                                callback(PeerFactoryResult.NotConnected, null);
                                break;
                            case DirectClientCreationResult.IncompatibleVersion:
                                callback(PeerFactoryResult.IncompatibleVersion, null);
                                break;
                            default:
                                callback(PeerFactoryResult.Error, null);
                                break;
                        }
                    });
        }

        public IPeer Make(Handshake inboundHandshakeRequest)
        {
            Tuple<DirectClientCreationResult, IDirectClient, string> result =
                _directClientFactory.Make(inboundHandshakeRequest);
            // Only Item2 and Item3 of the tuple are used; the creation result in Item1 is not
            // consulted here.
            return MakePingingRabbitDirectPeer(result.Item2, result.Item3);
        }

        private PingingDirectClientDirectPeer MakePingingRabbitDirectPeer(IDirectClient client, string connectionId)
        {
            var peer = new PingingDirectClientDirectPeer(client, connectionId, _directServer, _timerFactory, _meetingSecondsBetweenPings);
            // Starting here means the ping timer is already running by the time a caller receives
            // the peer.
            peer.Start();
            return peer;
        }

        public void Release(IPeer item)
        {
            // Peers of any other type are logged and left untouched, so their clients are not
            // released.
            var peer = item as PingingDirectClientDirectPeer;
            if (peer == null)
            {
                Log.Error("Attempted to release incorrect type of IPeer: {0}", item);
                return;
            }

            // The timer is stopped first so no further pings go out on a client that is about to
            // be released.
            peer.Stop();
            peer.UnregisterAll();
            _directClientFactory.Release(peer.Client);
        }

        #endregion
    }
}
