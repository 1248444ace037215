/*
 * Exposes one INetworkCommunicationFactory for TCP and one for UDP.
 */
using Calrevel.Net.Simplex.NetworkCommunicationFactory;

namespace Calrevel.Net.Simplex
{
    public interface IProtocolCommunicationFactory
    {
        INetworkCommunicationFactory TCP { get; }
        INetworkCommunicationFactory UDP { get; }
    }
}
