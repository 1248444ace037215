/*
 * Supplies one TCP and one UDP network communication factory, both built in the constructor and
 * fixed for the object's lifetime through private setters.
 */
using Calrevel.Net.Simplex.NetworkCommunicationFactory;

namespace Calrevel.Net.Simplex.ProtocolCommunicationFactory
{
    public class DefaultProtocolCommunicationFactory : IProtocolCommunicationFactory
    {
        public INetworkCommunicationFactory TCP { get; private set; }
        public INetworkCommunicationFactory UDP { get; private set; }

        public DefaultProtocolCommunicationFactory()
        {
            TCP = new TcpNetworkCommunicationFactory();
            UDP = new UdpNetworkCommunicationFactory();
        }
    }
}
