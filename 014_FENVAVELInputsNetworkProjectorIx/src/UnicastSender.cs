using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    /// <summary>
    /// Sends datagrams to one host and port over UDP: the replies to discovery probes and name
    /// requests go back to the sender this way.
    /// </summary>
    public class UnicastSender
    {
        private static readonly TraceQueue Log = new TraceQueue("NetProjectorServer|UnicastSender");

        private Socket socket;
        private IPEndPoint remoteEndPoint;

        public bool IsRunning { get; private set; }

        public void Startup(string ipAddress, int port)
        {
            Shutdown();
            IPAddress address = IPAddress.Parse(ipAddress);
            remoteEndPoint = new IPEndPoint(address, port);
            socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            IsRunning = true;
        }

        /// <summary>
        /// Sends the data as one datagram; the task completes when the send has finished (a failed
        /// send is logged, not thrown).
        /// </summary>
        public Task SendDataAsync(byte[] data)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Socket s = socket;
            if (!IsRunning || s == null || data == null)
            {
                tcs.SetResult(false);
                return tcs.Task;
            }

            try
            {
                s.BeginSendTo(data, 0, data.Length, SocketFlags.None, remoteEndPoint, ar =>
                {
                    bool sent = false;
                    try
                    {
                        s.EndSendTo(ar);
                        sent = true;
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Send to {0} failed: {1}", remoteEndPoint, e.Message);
                    }
                    tcs.TrySetResult(sent);
                }, null);
            }
            catch (Exception e)
            {
                Log.Debug("Send to {0} failed: {1}", remoteEndPoint, e.Message);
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
