using System;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace ValreTro.Net.TcpSocket
{
    /// <summary>
    /// A plain TCP connection with blocking send and receive, used for RTSP request/reply
    /// exchanges. A read waits at most ReceiveTimeoutMs milliseconds.
    /// </summary>
    public class TcpSocketClient
    {
        private const int ReceiveTimeoutMs = 10000;
        private readonly string host;
        private readonly int port;
        private readonly TraceQueue log;
        private TcpClient tcpClient;
        private NetworkStream stream;

        public TcpSocketClient(string host, int port, string name)
        {
            this.host = host;
            this.port = port;
            log = new TraceQueue(string.Format("{0}({1})", typeof(TcpSocketClient), name));
        }

        /// <summary>
        /// Connects to the host and port given to the constructor; false if that fails.
        /// </summary>
        public bool Startup()
        {
            Shutdown();
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(host, port);
                tcpClient.ReceiveTimeout = ReceiveTimeoutMs;
                stream = tcpClient.GetStream();
                return true;
            }
            catch (Exception ex)
            {
                log.Warn("Connect to {0}:{1} failed: {2}", host, port, ex.Message);
                Shutdown();
                return false;
            }
        }

        public void Shutdown()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
                stream = null;
            }
        }

        public bool IsConnected()
        {
            TcpClient client = tcpClient;
            return client != null && client.Connected;
        }

        /// <summary>
        /// Writes all of data; sentLength is the number of bytes written. False when not
        /// connected or the write fails.
        /// </summary>
        public bool SendSocketSync(byte[] data, ref int sentLength)
        {
            sentLength = 0;
            NetworkStream s = stream;
            if (s == null)
            {
                return false;
            }
            try
            {
                s.Write(data, 0, data.Length);
                sentLength = data.Length;
                return true;
            }
            catch (Exception ex)
            {
                log.Warn("Send to {0}:{1} failed: {2}", host, port, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads what has arrived, up to buffer.Length bytes; receivedLength is the count, 0 when
        /// the peer closed the connection and -1 when not connected, on timeout or on error.
        /// </summary>
        public bool ReceiveSocketSync(byte[] buffer, ref int receivedLength)
        {
            receivedLength = -1;
            NetworkStream s = stream;
            if (s == null)
            {
                return false;
            }
            try
            {
                receivedLength = s.Read(buffer, 0, buffer.Length);
                return receivedLength > 0;
            }
            catch (Exception ex)
            {
                log.Warn("Receive from {0}:{1} failed: {2}", host, port, ex.Message);
                return false;
            }
        }
    }
}
