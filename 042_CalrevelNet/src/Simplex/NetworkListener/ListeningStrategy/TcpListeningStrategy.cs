/*
 * Accepts TCP connections one at a time and passes each client's bytes to a callback. StartListen
 * creates and starts the listener on first use and begins a single accept. The caller's callback
 * then passes the result to ReadDataAndRemoteEndPointFromAsyncResult, which reads that client
 * synchronously until it closes. StopListen discards the listener so a later StartListen builds a
 * new one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace Calrevel.Net.Simplex.NetworkListener.ListeningStrategy
{
    public class TcpListeningStrategy : IListeningStrategy
    {
        private static TraceQueue Log = new TraceQueue(typeof(TcpListeningStrategy));

        private TcpListener Listener { get; set; }
        private IPEndPoint LocalEndpoint { get; set; }
        private byte[] Buffer { get; set; }

        public TcpListeningStrategy(IPEndPoint localEP)
        {
            LocalEndpoint = localEP;
            // One 64 KiB buffer is reused for every read, which is why each chunk is copied before
            // being handed on.
            Buffer = new byte[65536];
        }

        public void ReadDataAndRemoteEndPointFromAsyncResult(IAsyncResult result, IPEndPoint localEndpoint, Action<DataEndPoint> dataRead)
        {
            // The client and its stream are both disposed once reading ends, whether by a clean
            // close or by an error.
            using (TcpClient client = Listener.EndAcceptTcpClient(result))
            using(var clientStream = client.GetStream())
            {
                SendDataAsItComes(clientStream, client.Client.RemoteEndPoint as IPEndPoint, dataRead);
            }
        }

        private void SendDataAsItComes(NetworkStream clientStream, IPEndPoint endPoint, Action<DataEndPoint> dataRead)
        {
            int bytesRead;
            int BufferSize = Buffer.Length;

            try
            {
                // Blocks the calling thread until the client sends zero bytes, which marks a
                // closed connection.
                while ((bytesRead = clientStream.Read(Buffer, 0, BufferSize)) > 0)
                {
                    byte[] packet = new byte[bytesRead];
                    Array.Copy(Buffer, packet, bytesRead);

                    dataRead(new DataEndPoint
                    {
                        Data = packet,
                        EndPoint = endPoint
                    });
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by dataRead also end up here and end reading for this client.
                Log.Error(e, "Error reading data, possible closed stream or socket error");
            }
        }

        public void StartListen(AsyncCallback callback, object state)
        {
            if (Listener == null) 
            { 
                Listener = new TcpListener(LocalEndpoint);
                Listener.Server.ReceiveBufferSize = 2097152;

                Listener.Start();
            }
            Listener.BeginAcceptTcpClient(callback, state);
        }

        public void StopListen()
        {
            if (Listener == null) 
            {
                return;
            }

            Listener.Stop();

            Listener = null;
        }
    }
}
