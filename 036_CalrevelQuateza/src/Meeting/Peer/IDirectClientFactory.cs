/*
 * Creates direct clients in two ways. Connecting out passes a result, the client and a string to a
 * callback. An inbound handshake returns the same three values at once as a tuple. Release hands a
 * client back to the factory.
 */
using ConejoCore;
using System;
using Calrevel.Messaging;

namespace Calrevel.Quateza.Meeting.Peer
{
    public enum DirectClientCreationResult
    {
        NotConnected,
        Connected,
        IncompatibleVersion,
        Error
    }

    public interface IDirectClientFactory
    {
        void Make(ConnectionInfo remoteConnectionInfo, bool isExternal, Connection connectionName, Action<DirectClientCreationResult, IDirectClient, String> callback);
        Tuple<DirectClientCreationResult, IDirectClient, String> Make(Handshake inboundHandshakeRequest);
        void Release(IDirectClient item);
    }
}
