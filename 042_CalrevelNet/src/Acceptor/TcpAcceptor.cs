/*
 * Accepts incoming TCP connections on TcpEndpoint values and hands each accepted client, wrapped
 * by the peer connection factory, to a callback supplied by the caller. Listen registers one
 * TcpListener per endpoint in a shared dictionary and starts it. Accept then runs an asynchronous
 * accept loop for that listener, which re-arms itself after each completed accept. Stop and
 * StopAll close listener sockets under the dictionary lock, and an accept that then fails with
 * ObjectDisposedException ends that endpoint's loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using FENVAVEL.Logging;
using Calrevel.Net.Endpoint;
using Calrevel.Net.PeerConnection;

namespace Calrevel.Net.Acceptor
{
    public class TcpAcceptor : IAcceptor
    {
        private TcpPeerConnectionFactory _factory;
        /// <summary>
        /// Every access happens under lock (_listeners), and StopAndRemove relies on its caller
        /// holding that lock.
        /// </summary>
        private Dictionary<IEndpoint, TcpListener> _listeners = new Dictionary<IEndpoint, TcpListener>();
        private static TraceQueue Log = new TraceQueue(typeof (TcpAcceptor));

        public TcpAcceptor(TcpPeerConnectionFactory factory)
        {
            _factory = factory;
        }

        public bool CanHandleEndpoint(IEndpoint endpoint)
        {
            return GetEndpoint(endpoint) != null;
        }   

        /// <summary>
        /// Throws for null or non-TCP endpoints, but returns false when the endpoint already has a
        /// listener or when Start fails.
        /// </summary>
        public bool Listen(IEndpoint endpoint, Action<IPeerConnection> peerConnectionAccepted)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException();
            }

            var point = GetEndpoint(endpoint);
            if (point == null)
            {
                throw new ArgumentException(string.Format("Endpoint '{0}' is not supported", endpoint));
            }

            Log.Debug("Starting listener for '{0}", point);
            var listener = new TcpListener(point.Endpoint);
            lock (_listeners)
            {
                if (_listeners.ContainsKey(endpoint))
                {
                    Log.Warn("Attempting to add a listener for an endpoint that already has a listener: {0}", endpoint);
                    return false;
                }
                // Registered before Start, so a concurrent Listen for the same endpoint already
                // sees it as taken.
                _listeners[endpoint] = listener;
            }

            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error starting acceptor for '{0}'", point); 
                return false;
            }
            Accept(listener, endpoint, peerConnectionAccepted);

            return true;
        }

        /// <summary>
        /// Arms one asynchronous accept. The callback re-arms from its finally block before
        /// wrapping the client, so at most one accept is pending per listener and a slow factory or
        /// callback does not delay the next accept.
        /// </summary>
        private void Accept(TcpListener listener, IEndpoint endpoint, Action<IPeerConnection> peerConnectionAccepted)
        {
            try
            {
                listener.BeginAcceptTcpClient(ar =>
                {
                    TcpClient tcpClient = null;
                    bool retry = false;
                    try
                    {
                        Log.Debug("Accepted new connection from: {0}", endpoint);
                        tcpClient = listener.EndAcceptTcpClient(ar);
                        // Set only after a client is taken or a socket error, so a disposed or
                        // otherwise failed accept ends the loop instead of spinning on a closed socket.
                        retry = true;
                    }
                    catch (ObjectDisposedException)
                    {
                        LogClosedViaObjectDisposedException(endpoint);
                    }
                    catch (SocketException ex)
                    {
                        Log.Warn(ex, "Error trying to accept TCP Client for '{0}'", endpoint);
                        // A failed single accept leaves the listener usable, so the loop
                        // continues.
                        retry = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Error trying to accept TCP Client for '{0}'", endpoint);
                    }
                    finally
                    {
                        if (retry)
                        {
                            Log.Trace("Waiting to accecpt again");
                            Accept(listener, endpoint, peerConnectionAccepted);
                        }
                    }

                    if (tcpClient == null)
                    {
                        return;
                    }

                    // Factory and callback failures are logged and swallowed so they do not escape
                    // the asynchronous callback.
                    try
                    {
                        var peerConnection = _factory.MakePeer(tcpClient);
                        Log.Debug("Accecpting client {0}", peerConnection);
                        peerConnectionAccepted(peerConnection);
                    }
                    catch (Exception exp)
                    {
                        Log.Warn(exp, "Error accepting peer");   
                    }
                }, null);
            }
            catch(ObjectDisposedException)
            {
                LogClosedViaObjectDisposedException(endpoint);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error trying to accept connection for '{0}'", endpoint);
            }
        }

        private void LogClosedViaObjectDisposedException(IEndpoint endpoint)
        {
            Log.Trace("Listener for '{0}' has been closed (detected via ObjectDisposedException)", endpoint);
        }

        /// <summary>
        /// An endpoint with no listener only logs a warning: the indexer in StopAndRemove throws,
        /// and that exception is caught there.
        /// </summary>
        public void Stop(IEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException();
            }

            Log.Trace("Stopping listener for '{0}'", endpoint);

            try
            {
                lock (_listeners)
                {
                    StopAndRemove(endpoint);
                }
            }
            catch (ObjectDisposedException)
            {
                Log.Trace("'{0}' already closed.");
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error trying to stop listner for '{0}", endpoint); 
            }
        }

        public void StopAll()
        {
            Log.Trace("Stopping all listeners");

            lock (_listeners)
            {
                // Keys are copied because StopAndRemove removes entries during the loop.
                foreach (var key in new List<IEndpoint>(_listeners.Keys))
                {
                    StopAndRemove(key);
                }
            }
        }

        /// <summary>
        /// Closes the listener's socket and removes the entry in finally, so the entry is dropped
        /// even if closing throws.
        /// </summary>
        private void StopAndRemove(IEndpoint endpoint)
        {
            try
            {
                _listeners[endpoint].Server.Close();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error closing listener");
            }
            finally
            {
                _listeners.Remove(endpoint);
            }
        }

        private TcpEndpoint GetEndpoint(IEndpoint endpoint)
        {
            return endpoint as TcpEndpoint;
        }
    }
}
