namespace Calrevel.Quateza.ScreenProjector.Messaging.Messenger
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    using FENVAVEL.Logging;

    using Calrevel.Net;
    using Calrevel.Net.Endpoint;

    /// <summary>
    /// Accepts clients on a TCP endpoint; each client speaks over its own peer connection (framed
    /// by the acceptor's peer factory). A message for a SourceId goes back over the connection
    /// that SourceId last spoke on.
    /// </summary>
    public class TcpEndpointPeerConnectionMessenger : IMessenger
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(TcpEndpointPeerConnectionMessenger));

        private readonly IMessageFactory _messageFactory;
        private readonly IAcceptor _acceptor;

        private readonly Dictionary<string, IPeerConnection> _peersBySourceId;
        private IEndpoint _endpoint;

        public event Action<IMessage> MessageReceived = m => { };

        /// <summary>
        /// The connector goes unused: every message sent here answers or ends a client that is
        /// connected, so nothing is connected out.
        /// </summary>
        public TcpEndpointPeerConnectionMessenger(IMessageFactory messageFactory, IAcceptor acceptor, IConnector connector)
        {
            _messageFactory = messageFactory;
            _acceptor = acceptor;
            _peersBySourceId = new Dictionary<string, IPeerConnection>();
        }

        public void StartListening(int port)
        {
            var endpoint = new TcpEndpoint(new IPEndPoint(IPAddress.Any, port));
            if (!_acceptor.Listen(endpoint, OnPeerAccepted))
            {
                _acceptor.Stop(endpoint);
                throw new InvalidOperationException(string.Format("Cannot listen for messages on '{0}'", endpoint));
            }
            _endpoint = endpoint;
        }

        /// <summary>
        /// Stops taking new clients; connected clients stay reachable, so they can still be told
        /// that their connection ends.
        /// </summary>
        public void StopListening()
        {
            if (_endpoint == null)
            {
                return;
            }

            _acceptor.Stop(_endpoint);
            _endpoint = null;
        }

        public void SendMessageAsync(IMessage message)
        {
            IPeerConnection peer = null;
            lock (_peersBySourceId)
            {
                if (message.SourceId != null)
                {
                    _peersBySourceId.TryGetValue(message.SourceId, out peer);
                }
            }

            if (peer == null)
            {
                Log.Warn("No connection to '{0}', dropping {1}", message.SourceId, message.Id);
                return;
            }

            Log.Debug("Sending {0}", message);
            peer.SendData(_messageFactory.MakeData(message));
        }

        private void OnPeerAccepted(IPeerConnection peer)
        {
            Log.Debug("Client connected: {0}", peer);
            peer.DataReceived += OnDataReceived;
            peer.Closed += OnPeerClosed;
            peer.Start();
        }

        private void OnDataReceived(IPeerConnection peer, byte[] data)
        {
            var message = _messageFactory.MakeMessage(data);
            if (message == null)
            {
                return;
            }

            Log.Debug("Received {0}", message);
            if (message.SourceId != null)
            {
                lock (_peersBySourceId)
                {
                    _peersBySourceId[message.SourceId] = peer;
                }
            }

            MessageReceived(message);
        }

        private void OnPeerClosed(IPeerConnection peer, bool wasExpected)
        {
            Log.Debug("Client connection closed: {0}", peer);
            lock (_peersBySourceId)
            {
                foreach (var sourceId in _peersBySourceId.Where(p => p.Value == peer).Select(p => p.Key).ToList())
                {
                    _peersBySourceId.Remove(sourceId);
                }
            }
        }
    }
}
