using System;
using System.Net;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace Calrevel.Net.Simplex.NetworkListener
{
    /// <summary>
    /// Receives datagrams of up to 1500 bytes; longer ones give an error and are dropped.
    /// </summary>
    public class UdpSocketNetworkListener : INetworkListener
    {
        // fields
        private IPEndPoint LocalEndPoint { get; set; }
        private Action<byte[], IPEndPoint, IPEndPoint> Callback { get; set; }
        private Socket Sock { get; set; }
        private bool IsRunning { get; set; }
        private object RunningLock { get; set; }
        private DateTime streamTimer = DateTime.UtcNow;
        private ushort packets;

        public IPEndPoint BoundEndPoint
        {
            get { return (IPEndPoint)Sock.LocalEndPoint; }
        }

        public UdpSocketNetworkListener(IPEndPoint localEndPoint)
        {
            LocalEndPoint = localEndPoint;
            RunningLock = new object();
        }

        private static readonly TraceQueue Log = new TraceQueue(typeof(UdpSocketNetworkListener));

        // INetworkListener
        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            // save the callback
            Callback = callback;

            // setup socket
            lock (RunningLock)
            {
                Sock = new Socket(LocalEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                // A 2 MB receive buffer lowers datagram drops while the callback runs.
                Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 0x200000);
                Sock.Bind(LocalEndPoint);
                IsRunning = true;
            }

            // Begin readying for input data
            BeginReceive();
        }

        private void BeginReceive(SocketAsyncEventArgs e = null)
        {
            bool willRaiseAnEvent;
            try
            {
                do
                {
                    // Stop if we're no longer running or if the socket went away.
                    if (!IsRunning || Sock == null) { return; }

                    if (e == null)
                    {
                        e = new SocketAsyncEventArgs();
                        e.Completed += socket_DataReceived;
                        e.SetBuffer(new byte[1500], 0, 1500);
                    }
                    // Reset before each receive, because ReceiveFromAsync overwrites it with the
                    // sender.
                    e.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                    lock (RunningLock)
                    {
                        // The lock keeps Stop from closing the socket in the middle of this call.
                        willRaiseAnEvent = Sock.ReceiveFromAsync(e);
                    }

                    if (!willRaiseAnEvent)
                    {
                        // On synchronous completion no event fires, so the handler is called directly.
                        socket_DataReceived(null, e);
                    }
                } while (!willRaiseAnEvent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in receiving UDP");
            }
        }

        private void socket_DataReceived(object sender, SocketAsyncEventArgs e)
        {
            int bytesRead = 0;

            try
            {
                // Stop if we're no longer running or if the socket went away.  Don't
                // even bother retreiving the subsequent data.
                if (!IsRunning || Sock == null || e.SocketError != SocketError.Success) { return; }

                // Read from the socket
                IPEndPoint from = (IPEndPoint)e.RemoteEndPoint;
                bytesRead = e.BytesTransferred;

                // We must make a copy of the data from where the callback left it
                // to a newly created buffer.  The runTime libraries will use the old
                // buffer as a scratch area for subsequent bytes with absolutely no
                // regard for our needs.
                byte[] newBuffer = new byte[bytesRead];
                Array.Copy(e.Buffer, newBuffer, bytesRead);

                // Invoke the custom callback
                Callback(newBuffer, from, LocalEndPoint);
                packets++;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in receiving UDP data");
            }
            finally
            {
                // After an event-raised completion the next receive starts here; synchronous
                // completions are looped by BeginReceive.
                if (sender != null)
                {
                    BeginReceive(e);
                }
            }
        }

        public void Stop()
        {
            // Finish out whatever read callback is pending (i.e. let Sock.EndReceiveFrom() finish)
            lock (RunningLock)
            {
                IsRunning = false;

                // and close the socket
                if (Sock != null)
                {
                    Sock.Close();
                    Sock = null;
                }
            }
        }
    }
}
