/*
 * Preconfigured composite with two members: the TCP factory and then the UDP factory of a
 * DefaultProtocolCommunicationFactory, so the listeners and senders it creates cover both
 * protocols.
 */
using System.Collections.Generic;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory.CompositeNetworkCommunicationFactory
{
    public class TcpUdpCompositeNetworkCommunicationFactory : GenericCompositeNetworkCommunicationFactory
    {
        public TcpUdpCompositeNetworkCommunicationFactory()
            : base(GetFactories())
        { }

        /// <summary>
        /// Static because it runs in the base constructor call, before this instance exists.
        /// </summary>
        private static IEnumerable<INetworkCommunicationFactory> GetFactories()
        {
            var factories = new List<INetworkCommunicationFactory>();

            IProtocolCommunicationFactory protocolFactory = new DefaultProtocolCommunicationFactory();
           
            factories.Add(protocolFactory.TCP);
            factories.Add(protocolFactory.UDP);

            return factories;
        }
    }
}
