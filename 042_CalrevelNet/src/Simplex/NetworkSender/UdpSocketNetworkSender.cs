using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace Calrevel.Net.Simplex.NetworkSender
{
    /// <summary>
    /// UDP is connectionless, so Open only records the destination and makes a socket. Errors
    /// surface during Send.
    /// </summary>
    public class UdpSocketNetworkSender : INetworkSender
    {
        public bool IsOpen { get; set; }

        public override string ToString()
        {
            return DestinationEndpoint.Address.ToString() + ":" + DestinationEndpoint.Port;
        }

        private Socket socket;
        private IPEndPoint DestinationEndpoint;
        private DateTime streamTimer;
        private uint packets;
        private uint sendPct;

        private static TraceQueue Log = new TraceQueue(typeof(UdpSocketNetworkSender));

        #region boilerplate
        // Initialize a pool of `args' to use for each callback, to minimize
        // the cost of garbage collection.
        private readonly List<SocketAsyncEventArgs> socketAsyncEventArgsPool = new List<SocketAsyncEventArgs>();
        private readonly object socketAsyncEventArgsPoolLock = new object();

        public UdpSocketNetworkSender()
        {
        }

        public bool Open(IPEndPoint destinationEP)
        {
            // This doesn't really open a connection.  We could try to bind to an IP
            // that we might have control over, but errors would be hard to report
            // and handle.  Therefore, we do all the real work in the Send() call.
            // We just keep track of where we are sending the UDP packets to in case
            // a user calls our ToString() or our destination EndPoint.

            // close first
            if (socket != null) { Close(); }

            // now open for real
            try
            {
                DestinationEndpoint = destinationEP;

                // lazily set up the UDP socket
                socket = new Socket(DestinationEndpoint.Address.AddressFamily,
                                    SocketType.Dgram, ProtocolType.Udp);
                // These pass integer option values at the IP level; the values are given as they
                // stand.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.ReuseAddress, 32);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 40);

                // reset the packet counting
                streamTimer = DateTime.UtcNow;

                // indicate that we're open
                IsOpen = true;

                // well, we didn't really connect, but our connection doesn't
                // need much more opening.  Therefore, we'll return true.
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error opening UDP connection to {0}", destinationEP);
            }
            return false;
        }

        public void Close()
        {
            IsOpen = false;

            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error closing UDP connection");
            }
            socket = null;
        }

        public void Send(byte[] data, Action<int> callback)
        {
            // if not open or no data, return
            if (!IsOpen || data == null || data.Length == 0) { return; }

            try
            {
                SocketAsyncEventArgs args = GetArgs();
                args.UserToken = callback;
                args.RemoteEndPoint = DestinationEndpoint;
                args.SetBuffer(data, 0, data.Length);
                // If SendToAsync finishes synchronously, Completed is not raised, so the
                // completion handler is called here.
                if (!socket.SendToAsync(args))
                {
                    socketSend_Completed(socket, args);
                }
                packets++;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error sending UDP data");
            }
        }

        /// <summary>
        /// Pooled args are free when their Buffer is null, which the completion handler sets. A
        /// free one is taken out of the pool while it is in use.
        /// </summary>
        private SocketAsyncEventArgs GetArgs()
        {
            // search our pool for an empty args
            SocketAsyncEventArgs args = null;
            int i = 0;

            lock (socketAsyncEventArgsPoolLock)
            {
                // Only one args is taken; once one is found the loop stops.
                while (socketAsyncEventArgsPool.Count > i && args == null)
                {
                    args = socketAsyncEventArgsPool[i];
                    if (args.Buffer == null)
                    {
                        // remove this null args
                        socketAsyncEventArgsPool.RemoveAt(i);
                    }
                    else
                    {
                        // we can't use this one
                        args = null;
                    }
                    i++;
                }
            }

            // No args summary... create a new one.
            if (args == null)
            {
                args = new SocketAsyncEventArgs();
                args.Completed += new EventHandler<SocketAsyncEventArgs>(socketSend_Completed);
            }

            return args;
        }

        void socketSend_Completed(object sender, SocketAsyncEventArgs e)
        {
            // If we're closed, return
            if (!IsOpen || e == null) return;

            // invoke callback
            Action<int> callback = e.UserToken as Action<int>;
            if (callback == null)
            {
                return;
            }

            try
            {
                callback(e.BytesTransferred);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error in UDP send callback");
                // If the callback throws, it is invoked again with 0; a second throw is logged and
                // not let out on the I/O thread.
                try
                {
                    callback(0);
                }
                catch (Exception ex0)
                {
                    Log.Warn(ex0, "Error in UDP send callback");
                }
            }
            finally
            {
                // clear the socket's buffer, so we don't keep a handle on the user's buffer
                // any longer than necessary.
                e.SetBuffer(null, 0, 0);

                // Add it back to the pool of free args.
                lock (socketAsyncEventArgsPoolLock)
                {
                    // boundaries
                    const int MinSize = 8;

                    // Below 8 entries the pool always grows; past that an args is kept only if the
                    // last entry is in use, otherwise it is disposed.
                    if (socketAsyncEventArgsPool.Count > MinSize)
                    {
                        // Is the last one non-null?  We'll add it.
                        if (socketAsyncEventArgsPool[socketAsyncEventArgsPool.Count - 1].Buffer != null)
                        {
                            socketAsyncEventArgsPool.Add(e);
                        }
                        else
                        {
                            // else, dispose of it.
                            e.Dispose();
                        }
                    }
                    else
                    {
                        socketAsyncEventArgsPool.Add(e);
                    }
                }

                ++sendPct;
            }
        }
        #endregion
    }
}
