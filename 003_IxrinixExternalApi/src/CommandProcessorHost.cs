using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Calrevel.Messaging.Rabbit;
using Calrevel.Messaging;
using ConejoCore;
using FENVAVEL.Logging;
using Calrevel.Messaging.WhiteBoardExchange;

namespace IxrinixExternalApi
{
    /// <summary>
    /// Class that sets us up its own TCPListener and spins up an ICommandProcessor
    /// instance to respond to any connected clients.
    /// </summary>
    public class CommandProcessorHost
    {
        /// <summary>
        /// Static, so one log is shared by all hosts and all clients.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(typeof(CommandProcessorHost));

        private readonly ConnectionInfo _connectionInfo;
        private readonly int _listenerPort;
        private readonly Func<ICommandProcessor> _createProcessor;

        private TcpListener _listener;
        private readonly IModelFactory _modelFactory;
        private readonly IQueueingConsumerFactory _queueingConsumerFactory;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connectionInfo">Connection used by each client's messaging senders and JALVERA client.</param>
        public CommandProcessorHost(ConnectionInfo connectionInfo,
                                    int listenerPort,
                                    Func<ICommandProcessor> createProcessor,
                                    IModelFactory modelFactory,
                                    IQueueingConsumerFactory queueingConsumerFactory)
        {
            _connectionInfo = connectionInfo;
            _listenerPort = listenerPort;
            _createProcessor = createProcessor;
            _modelFactory = modelFactory;
            _queueingConsumerFactory = queueingConsumerFactory;
        }

        public bool Startup()
        {
            // Stop server if running.
            Shutdown();

            // Set before the listener starts, because BeginAcceptSocket returns without accepting
            // while IsRunning is false.
            IsRunning = true;

            // Start TCP server listener.
            _listener = new TcpListener(new IPEndPoint(IPAddress.Any, _listenerPort));
            _listener.Start();
            BeginAcceptSocket();

            return true;
        }

        public void Shutdown()
        {
            // Cleared first so pending accept, receive and response callbacks see the host as
            // stopped and return early.
            IsRunning = false;

            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }

        /// <summary>
        /// Starts the process of listening for an arbitrary number of clients - we keep accepting
        /// clients forever, or until the server shuts down, whichever comes first.
        /// </summary>
        private void BeginAcceptSocket()
        {
            // Breaks the accept loop after Shutdown, since OnClientConnected calls this again on
            // every completion.
            if (!IsRunning || _listener == null)
                return;

            // Kickoff asynchronous accept for connection.
            try
            {
                _listener.BeginAcceptSocket(OnClientConnected, null);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to start to listen for external control client.");
            }
        }

        /// <summary>
        /// Accepts newly-connected clients and spins up information appropriate for each client.
        /// </summary>
        private void OnClientConnected(IAsyncResult ar)
        {
            // After Shutdown the listener is stopped, so EndAcceptSocket is skipped for the
            // pending accept.
            if (!IsRunning || _listener == null)
                return;

            Socket socket = null;
            try
            {
                socket = _listener.EndAcceptSocket(ar);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed while processing client connection.");
                return;
            }
            finally
            {
                // Runs whether or not the accept succeeded, so one failed connection does not stop
                // later clients from being accepted.
                BeginAcceptSocket();
            }

            // Create a new command processor for this user.
            ICommandProcessor commandProcessor = null;
            JALVERAClient systemClient = null;
            bool success = false;
            try
            {
                commandProcessor = _createProcessor();
                // Subscribed before Startup so responses raised during startup are still
                // delivered.
                commandProcessor.ResponseCreated += CommandProcessor_ResponseCreated;

                if (!commandProcessor.Startup())
                {
                    Log.Warn("Failed to startup command processor for external control client");
                    return;
                }

                systemClient = new JALVERAClient(_connectionInfo, _modelFactory, _queueingConsumerFactory);

                WhiteBoardExchangeSender whiteBoardExchangeSender = new WhiteBoardExchangeSender(_connectionInfo, _modelFactory, true);
                whiteBoardExchangeSender.Start();

                UserInstance userInstance = new UserInstance(socket, commandProcessor, systemClient, whiteBoardExchangeSender);

                // Reaching this line means the user instance now owns the socket, processor and
                // senders; success stops the cleanup below from closing them.
                BeginReceive(userInstance);
                success = true;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed while initializing new client connection.");
            }
            finally
            {
                if (!success)
                {
                    // The JALVERA client is only dropped here, not disposed.
                    if (systemClient != null)
                        systemClient = null;

                    if (commandProcessor != null)
                    {
                        // Unsubscribed before Shutdown so a late response from this processor is
                        // not sent to a socket that is closing.
                        commandProcessor.ResponseCreated -= CommandProcessor_ResponseCreated;
                        commandProcessor.Shutdown();
                        commandProcessor = null;
                    }

                    if (socket != null)
                    {
                        socket.Close();
                        socket.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when a command prcoesser wants to send a response back to a requesting client.
        /// </summary>
        private void CommandProcessor_ResponseCreated(object sender, ResponseEventArgs e)
        {
            // Responses raised after Shutdown are dropped instead of being sent.
            if (!IsRunning)
                return;

            try
            {
                // The processor must put the same UserInstance it received in ProcessCharsAsync
                // into State; anything else makes this cast throw and the response is only logged.
                UserInstance userInstance = (UserInstance)e.State;
                byte[] data = userInstance.CommandProcessor.BuildResponseString(e);
                // Decodes the response as ASCII for the trace only; the bytes sent are not
                // changed.
                Log.Trace(String.Format("Client: {0}\nCommand Receieved: {1}\nReponse: {2}\n", userInstance.Socket.LocalEndPoint.ToString(), e.OriginalCommand, Encoding.ASCII.GetString(data)));

                // Sends may overlap with the next receive on the same socket; each send is
                // completed independently in OnSendComplete.
                userInstance.Socket.BeginSend(data, 0, data.Length, SocketFlags.None, OnSendComplete, userInstance);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error while trying to send response to external control client.");
            }
        }

        /// <summary>
        /// Callback for a completed send to a client.
        /// </summary>
        private void OnSendComplete(IAsyncResult ar)
        {
            try
            {
                UserInstance userInstance = (UserInstance)ar.AsyncState;

                userInstance.Socket.EndSend(ar);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error occurred while completing send to external control client: {1}");
            }
        }

        /// <summary>
        /// Called when a client connects to begin receiving for a client.
        /// </summary>
        private void BeginReceive(UserInstance userInstance)
        {
            if (!IsRunning)
                return;

            // Begin asynchronous receive.
            try
            {
                byte[] buffer = userInstance.ReceiveBuffer;
                userInstance.Socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnDataReceived, userInstance);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error occurred while beginning a receive operation for an external control client.");
                // A failed receive ends this client, so its messaging is released here.
                ReleaseClientMessaging(userInstance);
            }
        }

        /// <summary>
        /// Stops the client's whiteboard sender and processor and disposes its JALVERA client.
        /// </summary>
        private void ReleaseClientMessaging(UserInstance userInstance)
        {
            userInstance.WhiteBoardExchangeSender.Stop();
            userInstance.CommandProcessor.ResponseCreated -= CommandProcessor_ResponseCreated;
            userInstance.CommandProcessor.Shutdown();
            userInstance.SystemClient.Dispose();
        }

        /// <summary>
        /// Called when data is received for a client.
        /// </summary>
        private void OnDataReceived(IAsyncResult ar)
        {
            UserInstance userInstance = (UserInstance)ar.AsyncState;

            // The socket is left as is when the host is stopped, and no further receive is
            // started.
            if (!IsRunning || _listener == null || userInstance.Socket == null)
                return;

            try
            {
                int count = userInstance.Socket.EndReceive(ar);
                // A count of zero means the peer closed its side of the connection.
                if (count > 0)
                {
                    // Waited for, so the next receive starts only after these commands are handled
                    // and one client's commands never share its command buffer and JALVERA client.
                    userInstance.CommandProcessor.ProcessCharsAsync(userInstance.ReceiveBuffer, 0, count, userInstance).Wait();
                }
                else
                {
                    if (userInstance.Socket.Connected)
                        userInstance.Socket.Disconnect(false);

                    userInstance.Socket.Close();
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error occurred while processing incoming client data.");
            }
            finally
            {
                // Start the next receive...
                if (userInstance.Socket.Connected)
                {
                    BeginReceive(userInstance);
                }
                else
                {
                    // Connected is false after a close or failed read, which ends the receive
                    // loop, so the client's messaging is released here.
                    ReleaseClientMessaging(userInstance);
                }
            }
        }
    }
}
