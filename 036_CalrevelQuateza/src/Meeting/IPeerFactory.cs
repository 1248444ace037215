/*
 * Creates peers in two ways. Connecting out reports a result and the peer to a callback, while an
 * inbound handshake returns the peer directly. Release hands a peer back to the factory.
 */
using Calrevel.Messaging;

namespace Calrevel.Quateza.Meeting
{
    public enum PeerFactoryResult
    {
        NotConnected,
        Connected,
        IncompatibleVersion,
        Error
    }

    public interface IPeerFactory
    {
        void Make(ConnectionInfo remoteConnectionInfo, bool isExternal, Connection connectionType, System.Action<PeerFactoryResult, IPeer> callback);
        IPeer Make(Handshake inboundHandshakeRequest);
        void Release(IPeer item);
    }
}
