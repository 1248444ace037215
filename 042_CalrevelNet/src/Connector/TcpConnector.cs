/*
 * Opens outgoing TCP connections for endpoints of type TcpEndpoint and reports each outcome
 * asynchronously. Connect checks its arguments synchronously, creates a client socket with address
 * reuse enabled, and starts a non-blocking connect. The completion callback hands the connected
 * client to the shared TcpPeerConnectionFactory to build the peer. Once the connect has started,
 * each failure path reports through the callback with ConnectionResult.Error and a null peer
 * rather than throwing.
 */
using System;
using System.Net.Sockets;
using FENVAVEL.Logging;
using Calrevel.Net.Endpoint;
using Calrevel.Net.PeerConnection;


namespace Calrevel.Net.Connector
{
    public class TcpConnector : IConnector
    {
        private static TraceQueue Log = new TraceQueue(typeof(TcpConnector));


        /// <summary>
        /// Builds the configured, framed peer from a connected TcpClient; one factory serves every
        /// connection this connector makes.
        /// </summary>
        private TcpPeerConnectionFactory _factory;

        public TcpConnector(TcpPeerConnectionFactory factory)
        {
            _factory = factory;
        }

        public bool CanHandleEndpoint(IEndpoint endpoint)
        {
            return GetEndpoint(endpoint) != null;
        }

        public void Connect(IEndpoint endpoint, Action<ConnectionResult, IPeerConnection> connectedCallback)
        {
            if (endpoint == null || connectedCallback == null)
            {
                throw new ArgumentNullException();
            }

            var tcpEndpoint = GetEndpoint(endpoint);

            if (tcpEndpoint == null)
            {
                throw new ArgumentException(string.Format("Endpoint '{0}' is not supporetd", endpoint));
            }

            TcpClient client = MakeTcpClient();
            
            try
            {
                client.BeginConnect(tcpEndpoint.Endpoint.Address, tcpEndpoint.Endpoint.Port,
                    (ar) =>
                    {
                        try
                        {
                            client.EndConnect(ar);

                            var peer = _factory.MakePeer(client);
                            // The peer is passed on unstarted, so reading begins only when the
                            // receiver calls Start on it.
                            connectedCallback(ConnectionResult.Successful, peer);
                        }
                        catch (SocketException se)
                        {
                            Log.Warn("Error connecting to '{0}'. Probably timeout. Actually: {1}", tcpEndpoint.Endpoint, se.Message);
                            connectedCallback(ConnectionResult.Error, null);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Error connecting to '{0}'", tcpEndpoint.Endpoint);
                            connectedCallback(ConnectionResult.Error, null);
                        }
                    }, null);
            }
            catch (Exception e)
            {
                // Reached when BeginConnect itself throws; the callback then runs synchronously on
                // the caller's thread.
                Log.Error(e, "Unable to initiate connection to '{0}'", endpoint);
                connectedCallback(ConnectionResult.Error, null);
            }
        }

        private TcpClient MakeTcpClient()
        {
            var client = new TcpClient();
            // Set before connecting because the option has to be applied before the socket is
            // bound.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            return client;
        }

        private TcpEndpoint GetEndpoint(IEndpoint endpoint)
        {
            // Returns null for null input or for any endpoint that is not a TcpEndpoint; both
            // CanHandleEndpoint and Connect treat that as unsupported.
            return endpoint as TcpEndpoint;
        }
    }
}
