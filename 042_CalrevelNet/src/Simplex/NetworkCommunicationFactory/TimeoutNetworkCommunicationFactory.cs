/*
 * Wraps every sender from another factory in a TimeoutNetworkSender that uses the stored timeout;
 * listeners come back from the wrapped factory unchanged.
 */
using System.Net;
using Calrevel.Net.Simplex.NetworkSender;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory
{
    public class TimeoutNetworkCommunicationFactory : INetworkCommunicationFactory
    {
        private INetworkCommunicationFactory WrappedFactory { get; set; }
        private double Timeout { get; set; }

        public TimeoutNetworkCommunicationFactory(double timeout, INetworkCommunicationFactory wrappedFactory)
        {
            Timeout = timeout;
            WrappedFactory = wrappedFactory;
        }

        public Calrevel.Net.Simplex.INetworkListener CreateNetworkListener(IPEndPoint localEndpoint)
        {
            return WrappedFactory.CreateNetworkListener(localEndpoint);
        }

        public Calrevel.Net.Simplex.INetworkSender CreateNetworkSender()
        {
            // The same Timeout value applies to every sender this factory creates.
            return new TimeoutNetworkSender(WrappedFactory.CreateNetworkSender(), Timeout);
        }
    }
}
