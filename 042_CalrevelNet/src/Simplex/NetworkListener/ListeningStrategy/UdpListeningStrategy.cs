/*
 * Receives UDP datagrams on a local endpoint, one asynchronous receive per StartListen call. The
 * UdpClient is bound on first use with a 2 MiB receive buffer. StopListen closes and discards it,
 * so the next StartListen binds again.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Calrevel.Net.Simplex.NetworkListener.ListeningStrategy
{
    public class UdpListeningStrategy : IListeningStrategy
    {
        private UdpClient Client { get; set; }
        private IPEndPoint LocalEndpoint { get; set; }

        public UdpListeningStrategy(IPEndPoint localEP)
        {
            LocalEndpoint = localEP;
        }

        public void StartListen(AsyncCallback callback, object state)
        {
            if (Client == null)
            {
                Client = new UdpClient(LocalEndpoint);
                Client.Client.ReceiveBufferSize = 2097152;
            }

            Client.BeginReceive(callback, state);
        }

        public void ReadDataAndRemoteEndPointFromAsyncResult(IAsyncResult result, IPEndPoint localEndpoint, Action<DataEndPoint> dataRead)
        {
            // After StopListen the client is gone, so a late completion is dropped without calling
            // dataRead.
            if (Client == null)
            {
                return;
            }
            
            IPEndPoint newEP = new IPEndPoint(localEndpoint.Address, localEndpoint.Port);
            // EndReceive overwrites newEP with the sender's address, and that is the address
            // reported; the local values only initialise it.
            var data = Client.EndReceive(result, ref newEP);

            dataRead(new DataEndPoint()
            {
                Data = data,
                EndPoint = newEP
            });
        }

        public void StopListen()
        {
            if (Client == null)
            {
                return;
            }

            Client.Close();

            Client = null;
        }
    }
}
