using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FENVAVEL.Logging;

namespace ValreTro.Net
{
    /// <summary>
    /// Sends datagrams to one multicast group and port over UDP (the sending twin of
    /// MulticastEndpoint).
    /// </summary>
    public class MulticastSender
    {
        static readonly TraceQueue Log = new TraceQueue(typeof(MulticastSender));

        Socket socket;
        IPEndPoint groupEndPoint;

        public bool IsRunning { get; private set; }

        public void Startup(IPAddress multicastAddress, int port)
        {
            Shutdown();
            if (multicastAddress == null)
                throw new ArgumentNullException("multicastAddress");

            groupEndPoint = new IPEndPoint(multicastAddress, port);
            socket = new Socket(multicastAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Time-to-live 254, as MulticastEndpoint uses, lets the stream cross routers.
            if (multicastAddress.AddressFamily == AddressFamily.InterNetworkV6)
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastTimeToLive, 254);
            else
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 254);
            IsRunning = true;
        }

        /// <summary>
        /// Sends the first length bytes of data as one datagram; the task completes when the send
        /// has finished (a failed send is logged, not thrown).
        /// </summary>
        public Task SendDataAsync(byte[] data, int length)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Socket s = socket;
            if (!IsRunning || s == null)
            {
                tcs.SetResult(false);
                return tcs.Task;
            }

            try
            {
                s.BeginSendTo(data, 0, length, SocketFlags.None, groupEndPoint, ar =>
                {
                    bool sent = false;
                    try
                    {
                        s.EndSendTo(ar);
                        sent = true;
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Multicast send to {0} failed: {1}", groupEndPoint, e.Message);
                    }
                    tcs.SetResult(sent);
                }, null);
            }
            catch (Exception e)
            {
                Log.Debug("Multicast send to {0} failed: {1}", groupEndPoint, e.Message);
                tcs.TrySetResult(false);
            }
            return tcs.Task;
        }

        public void Shutdown()
        {
            IsRunning = false;
            if (socket != null)
            {
                socket.Close();
                socket = null;
            }
        }
    }
}
