/*
 * Wraps each member of another composite in a TimeoutNetworkCommunicationFactory and splits the
 * total timeout evenly across them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory.CompositeNetworkCommunicationFactory
{
    public class TimeoutCompositeNetworkCommunicationFactory : GenericCompositeNetworkCommunicationFactory
    {
        public TimeoutCompositeNetworkCommunicationFactory(double timeout, ICompositeNetworkCommunicationFactory compositeFactory)
            : base(compositeFactory.Factories)
        {
            // Example: a timeout of 3.0 over two factories gives 1.5 each; with no factories the
            // quotient goes unused because the loop adds nothing.
            var timeoutPerFactory = timeout / Factories.Count();
            var list = new List<INetworkCommunicationFactory>();

            foreach (var factory in Factories)
            {
                list.Add(new TimeoutNetworkCommunicationFactory(timeoutPerFactory, factory));
            }

            Factories = list;
        }
    }
}
