using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    /// <summary>
    /// Wraps one UDP socket that joins a multicast group, or with isUnicast set, just binds the
    /// port, and raises DataReceivedEvent for each datagram.
    /// </summary>
    public class MulticastEndpoint
    {
        private static readonly TraceQueue Log = new TraceQueue("NetProjectorServer|MulticastEndpoint");

        private Socket socket;
        private bool isUnicast;

        public event EventHandler<DataReceivedEventArgs> DataReceivedEvent;

        private bool isProcessingDataReceived;

        private int processingThreadId;

        /// <summary>The local address to listen to multicast messages on.</summary>
        private IPAddress localAddress = IPAddress.Any;

        /// <summary>The multicast address that messages are received on - IPv6 or IPv4</summary>
        private IPAddress multiCastAddress;

        /// <summary>The multicast port.</summary>
        private int multiCastPort;

        /// <summary>Local address to listen on, or specify IPAddress.Any to auto select</summary>
        public IPAddress LocalAddress
        {
            get { return localAddress; }
            set
            {
                if (value == null)
                    throw new NullReferenceException("Supplied local address cannot be null");
                if (IsRunning)
                    throw new InvalidOperationException("Cannot change local address after Startup has been called");
                localAddress = value;
            }
        }

        /// <summary>endpoint is running.</summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Sender address (not setting a sender address will allow any sender)
        /// </summary>
        public IPAddress SenderAddress { get; set; }

        /// <summary>
        /// The multicast address the endpoint is listening on
        /// </summary>
        public IPAddress MulticasAddress => multiCastAddress;

        /// <summary>Start the multicast end point</summary>
        /// <param name="multicastAddress">The multicast IPv4/IPv6 IPAddress to send and receive on</param>
        /// <param name="port">The multi-cast port to send and receive on</param>
        /// <param name="isUnicast">We use this MultiCastEndpoint object as normal unicast.</param>
        public virtual void Startup(string multicastAddress, int port,bool isUnicast)
        {
            if (string.IsNullOrEmpty(multicastAddress))
                throw new ArgumentNullException("Multicast Address can not be empty or null");
            IPAddress multicast;
            if (!IPAddress.TryParse(multicastAddress, out multicast))
                throw new ArgumentNullException("Multicast Address is not valid");
            Startup(multicast, port, isUnicast);
        }

        /// <summary>Start the multicast end point</summary>
        /// <param name="multicastAddress">The multicast IPv4/IPv6 IPAddress to send and receive on</param>
        /// <param name="port">The multi-cast port to send and receive on</param>
        /// <param name="isUnicast">We use this MultiCastEndpoint object as normal unicast.</param>
        public void Startup(IPAddress multicastAddress, int port, bool isUnicast)
        {
            this.isUnicast = isUnicast;
            Shutdown();
            if (multicastAddress == null)
                throw new ArgumentNullException("Multicast Address can not be null");
            IsRunning = true;
            multiCastAddress = multicastAddress;
            multiCastPort = port;
            socket = new Socket(multiCastAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            // Time-to-live 254 lets sent datagrams cross routers rather than stay on the local
            // link.
            if (multicastAddress.IsIPv6Multicast)
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastTimeToLive, 254);
            else socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive,254);

            // allow multiple use of the same port
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            // A 2 MB receive buffer reduces datagram loss while a handler is busy.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer,1024*1024*2);
            socket.Bind(new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 && LocalAddress.Equals(IPAddress.Any) ? IPAddress.IPv6Any : LocalAddress, multiCastPort));

            //only join multicast on multicast feed
            if (!isUnicast)
            {
                if (socket.AddressFamily == AddressFamily.InterNetwork)
                {
                    // When bound to any address, the group is joined on every local IPv4 adapter
                    // so probes arrive whichever network they come from.
                    if (localAddress == null || localAddress.Equals(IPAddress.Any))
                    {
                        foreach (var a in Helper.GetLocalIPAddressList(AddressFamily.InterNetwork))
                        {
                            Log.Info("Add memebership of local IP address ({0}) to multicast group",
                                a.ToString());
                            socket.SetSocketOption(SocketOptionLevel.IP,
                                                   SocketOptionName.AddMembership,
                                                   new MulticastOption(multiCastAddress, a));
                        }
                    }
                    else
                    {
                        socket.SetSocketOption(SocketOptionLevel.IP,
                                               SocketOptionName.AddMembership,
                                               new MulticastOption(multiCastAddress, localAddress));
                    }
                }
                else if (socket.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(multiCastAddress));
                }
            }
            // Reception starts only after binding and joining, so no datagram is read before the
            // socket is ready.
            BeginReceive();
        }

        /// <summary>Stop all network actions, disconnect and dispose.</summary>
        public void Shutdown()
        {
            IsRunning = false;
            if (socket != null)
            {
                // Waits for an in-flight handler on another thread to finish before closing the
                // socket it may be using.
                while (isProcessingDataReceived && processingThreadId != Thread.CurrentThread.ManagedThreadId)
                {
                    Thread.Sleep(10);
                }

                //only drop multicast membership on multicast feed
                if (!isUnicast)
                {
                    if (socket.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (localAddress == null || localAddress.Equals(IPAddress.Any))
                        {
                            // Drops the same set of memberships joined at startup; if adapters
                            // changed in between, the cached list may differ.
                            foreach (var a in Helper.GetLocalIPAddressList(AddressFamily.InterNetwork))
                            {
                                socket.SetSocketOption(SocketOptionLevel.IP,
                                                       SocketOptionName.DropMembership,
                                                       new MulticastOption(multiCastAddress, a));
                            }
                        }
                        else
                        {
                            socket.SetSocketOption(SocketOptionLevel.IP,
                                                   SocketOptionName.DropMembership,
                                                   new MulticastOption(multiCastAddress, localAddress));
                        }
                    }
                    else if (socket.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.DropMembership,
                                               new IPv6MulticastOption(multiCastAddress));
                    }
                }
                socket.Close();
                socket.Dispose();
                socket = null;
                // Clears the adapter cache so the next startup sees the current adapters.
                Helper.CleanupCachedLocalAdapters(AddressFamily.InterNetwork);
            }
        }

        /// <summary>
        /// One SocketAsyncEventArgs and its buffer are reused across receives; only the first call
        /// creates them.
        /// </summary>
        private bool BeginReceive(SocketAsyncEventArgs e = null)
        {
            try
            {
                if (!IsRunning||(socket == null))
                    return false;
                if (e == null)
                {
                    // Datagrams longer than the buffer are truncated.
                    var buffer = new byte[1500]; // 1500 = ethernet packet payload size
                    e = new SocketAsyncEventArgs();
                    e.Completed += socket_DataReceived;
                    e.SetBuffer(buffer, 0, buffer.Length);
                }
                
                var iPEndPoint = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                e.RemoteEndPoint = iPEndPoint;
                // A false return means the receive completed synchronously and Completed will not
                // fire, so it is handled on the thread pool.
                if (!socket.ReceiveFromAsync(e))
                {
                    // Already received. Handle it.
                    ThreadPool.QueueUserWorkItem(_ => socket_DataReceived(this, e));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Called by the network stack when a message is received on the multicast address.</summary>
        private void socket_DataReceived(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                processingThreadId = Thread.CurrentThread.ManagedThreadId;
                isProcessingDataReceived = true;
                // Leaves through finally, which re-arms the receive even after an error.
                if ((!IsRunning) || (socket == null) || (e.SocketError != SocketError.Success))
                    return;
                var iPEndPoint = (IPEndPoint)e.RemoteEndPoint;
                // With SenderAddress set, datagrams from any other host are ignored.
                if((SenderAddress!=null)&&(!SenderAddress.Equals(iPEndPoint.Address)))
                    return;
                var bytesRead = e.BytesTransferred;
                // The shared buffer is passed without copying, so handlers must consume Data
                // before returning; the next receive overwrites it.
                var args = new DataReceivedEventArgs(iPEndPoint.Address, iPEndPoint.Port, e.Buffer, bytesRead);
                OnDataReceived(args);
            }
            catch (Exception)
            {
            }
            finally
            {
                BeginReceive(e);
                isProcessingDataReceived = false;
            }
        }

        /// <summary>Raises the DataReceived event.</summary>
        /// <param name="e">A <see cref="DataReceivedEventArgs">DataReceivedEventArgs</see> that contains the event data.</param>
        protected virtual void OnDataReceived(DataReceivedEventArgs e)
        {
            if (!IsRunning)
                return;
            try
            {
                var handler = DataReceivedEvent;
                handler?.Invoke(this, e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Send a message to the multicast group.
        /// </summary>
        /// <param name="data">The message payload</param>
        /// <returns>True if the data is written to the network, false otherwise</returns>
        public bool SendData(byte[] data)
        {
            if (socket == null)
                return false;
            if ((data == null) || (data.Length == 0))
                return false;
            try
            {
                socket.SendTo(data, new IPEndPoint(multiCastAddress, multiCastPort));
                return true;
            }
            catch (Exception)
            {
                // A failed send shuts the whole endpoint down, so later sends return false until
                // Startup runs again.
                Shutdown();
                return false;
            }
        }

        public void AddMembershipIntoMGrp(IPAddress address)
        {
            if (socket != null)
            {
                Log.Info("Add memebership of local IP address ({0}) to multicast group", address.ToString());
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                                           new MulticastOption(multiCastAddress, address));
                }
                catch (SocketException)
                {
                    // already added - ignore exception
                }
            }
        }

        public void DropMembershipFromMGrp(IPAddress address)
        {
            if (socket != null)
            {
                Log.Info("Drop memebership of local IP address ({0}) from multicast group", address.ToString());
                // Unlike adding, a failed drop throws to the caller.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership,
                                       new MulticastOption(multiCastAddress, address));
            }
            
        }
    }
}
