/*
 * Creates a listener bound to a local IPEndPoint, and creates senders.
 */
using System.Net;

namespace Calrevel.Net.Simplex
{
    public interface INetworkCommunicationFactory
    {
        INetworkListener CreateNetworkListener(IPEndPoint localEndpoint);
        INetworkSender CreateNetworkSender();
    }
}
