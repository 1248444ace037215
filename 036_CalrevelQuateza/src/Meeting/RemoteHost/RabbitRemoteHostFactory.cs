/*
 * Creates and tears down remote hosts from handshakes. Make accepts only a Handshake: it gets a
 * peer from the peer factory and wraps it in a RabbitRemoteHost. Any other info type is logged and
 * rejected with an ArgumentException. Release disconnects the host and then returns its Host to
 * the peer factory. A null host is ignored, and a host of another type is logged as a warning and
 * left alone.
 */
using System;
using FENVAVEL.Logging;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;

namespace Calrevel.Quateza.Meeting.RemoteHost
{
    /// <summary>
    /// Remote Host factory specifically for Handshakes.
    /// </summary>
    public class RabbitRemoteHostFactory : IFactory<IRemoteHostInfo, IRemoteHost>
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(RabbitRemoteHostFactory));
        private readonly IPeerFactory _peerFactory;

        public RabbitRemoteHostFactory(IPeerFactory peerFactory)
        {
            _peerFactory = peerFactory;
        }

        public IRemoteHost Make(IRemoteHostInfo remoteHostInfo)
        {
            var handshake = remoteHostInfo as Handshake;
            if (handshake != null)
                return new RabbitRemoteHost(_peerFactory.Make(handshake));
            Log.Error("Tried to make a new remote host with an unsupported type of IRemoteHostInfo");
            // The exception has no message; the reason is only in the error log line above.
            throw new ArgumentException();
        }

        public void Release(IRemoteHost remoteHost)
        {
            if (remoteHost == null)
                return;

            var rabbitRemoteHost = remoteHost as RabbitRemoteHost;
            if (rabbitRemoteHost == null)
            {
                Log.Warn("Given incorrect remote host to release: {0}", remoteHost);
                return;
            }

            // The connection is closed before its peer is handed back to the peer factory.
            rabbitRemoteHost.Disconnect();
            _peerFactory.Release(rabbitRemoteHost.Host);
        }
    }
}
