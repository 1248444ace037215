/*
 * Combines several network communication factories into one. Each Create call asks every member
 * factory, in order, for its own listener or sender, then wraps the results in a
 * CompositeNetworkListener or CompositeNetworkSender.
 */
using System.Collections.Generic;
using System.Net;
using Calrevel.Net.Simplex.NetworkListener;
using Calrevel.Net.Simplex.NetworkSender;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory.CompositeNetworkCommunicationFactory
{
    public class GenericCompositeNetworkCommunicationFactory : ICompositeNetworkCommunicationFactory
    {
        /// <summary>
        /// Settable so that derived composites can replace the members after construction; it is
        /// enumerated again on each Create call.
        /// </summary>
        public IEnumerable<INetworkCommunicationFactory> Factories { get; set; }
        private INetworkListener NetworkListener { get; set; }
        private INetworkSender NetworkSender { get; set; }

        public GenericCompositeNetworkCommunicationFactory(IEnumerable<INetworkCommunicationFactory> factories)
        {
            Factories = factories;
        }

        public INetworkListener CreateNetworkListener(IPEndPoint localEndpoint)
        {
            var networkListeners = new List<INetworkListener>();
            foreach (var factory in Factories)
            {
                // Every member listener is given the same local endpoint.
                networkListeners.Add(factory.CreateNetworkListener(localEndpoint));
            }

            return new CompositeNetworkListener(networkListeners);
        }

        public INetworkSender CreateNetworkSender()
        {
            var networkSenders = new List<INetworkSender>();
            foreach (var factory in Factories)
            {
                networkSenders.Add(factory.CreateNetworkSender());
            }

            return new CompositeNetworkSender(networkSenders);
        }
    }
}
