/*
 * Creates plain UDP socket listeners and senders with no framing layer, a new instance on each
 * call; UDP datagrams already keep their message boundaries.
 */
using System.Net;
using Calrevel.Net.Simplex.NetworkListener;
using Calrevel.Net.Simplex.NetworkSender;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory
{
    public class UdpNetworkCommunicationFactory : INetworkCommunicationFactory
    {
        public INetworkListener CreateNetworkListener(IPEndPoint localEndpoint)
        {
            return new UdpSocketNetworkListener(localEndpoint);
        }

        public INetworkSender CreateNetworkSender()
        {
            return new UdpSocketNetworkSender();
        }
    }
}
