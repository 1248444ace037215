/*
 * Builds a composite in which each member factory is wrapped in a
 * FileSavingNetworkCommunicationFactory for the given folder. The source composite's Factories is
 * only read, and this instance's Factories is replaced with the wrapped list after the base
 * constructor runs.
 */
using System.Collections.Generic;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory.CompositeNetworkCommunicationFactory
{
    public class FileSavingCompositeNetworkCommunicationFactory : GenericCompositeNetworkCommunicationFactory
    {
        public FileSavingCompositeNetworkCommunicationFactory(string folder, ICompositeNetworkCommunicationFactory compositeFactory)
            : base(compositeFactory.Factories)
        {
            var list = new List<INetworkCommunicationFactory>();

            foreach (var factory in Factories)
            {
                list.Add(new FileSavingNetworkCommunicationFactory(folder, factory));
            }

            Factories = list;
        }
    }
}
