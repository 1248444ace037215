/*
 * Adapts two delegates to the factory interface: each Create method just invokes its stored
 * delegate, so whether a call yields a new object or a shared one depends on the delegates
 * supplied.
 */
using System;
using System.Net;
using Calrevel.Net.Simplex.NetworkListener;
using Calrevel.Net.Simplex.NetworkSender;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory
{
    public class GenericNetworkCommunicationFactory : INetworkCommunicationFactory
    {
        private Func<IPEndPoint, INetworkListener> CreateListener;
        private Func<INetworkSender> CreateSender;

        public GenericNetworkCommunicationFactory(Func<IPEndPoint, INetworkListener> createListener, Func<INetworkSender> createSender)
        {
            CreateListener = createListener;
            CreateSender = createSender;
        }

        public INetworkListener CreateNetworkListener(IPEndPoint localEndpoint)
        {
            return CreateListener(localEndpoint);
        }

        public INetworkSender CreateNetworkSender()
        {
            return CreateSender();
        }
    }
}
