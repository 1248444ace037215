/*
 * A network communication factory that also carries a settable collection of other factories.
 */
using System.Collections.Generic;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory
{
    public interface ICompositeNetworkCommunicationFactory : INetworkCommunicationFactory
    {
        IEnumerable<INetworkCommunicationFactory> Factories { get; set; }
    }
}
