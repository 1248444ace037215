/*
 * Builds TCP listeners and senders that exchange length-prefixed messages. The listener wraps a
 * TcpListenerNetworkListener, and the sender wraps a TcpClientSyncNetworkSender run through an
 * ActiveObjectNetworkSender; each sits inside a framing decorator.
 */
using System.Net;
using FENVAVEL.Concurrency.ActiveObject;
using Calrevel.Net.Framing;
using Calrevel.Net.Framing.FramerFactory;
using Calrevel.Net.Simplex.NetworkListener;
using Calrevel.Net.Simplex.NetworkSender;
using Calrevel.Net.Simplex.NetworkSender.SyncNetworkSender;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory
{
    public class TcpNetworkCommunicationFactory : INetworkCommunicationFactory
    {
        private IFramerFactory _framerFactory;
        
        public TcpNetworkCommunicationFactory()
        {
            _framerFactory = new LengthPrefixFramerFactory();
        }

        public INetworkListener CreateNetworkListener(IPEndPoint localEndpoint)
        {
            var wrappedListener = new TcpListenerNetworkListener(localEndpoint);
            // Each listener and sender gets its own framer because a framer holds receive buffers
            // for one stream.
            return new FramerNetworkListener(wrappedListener, _framerFactory.MakeFramer());
        }

        public INetworkSender CreateNetworkSender()
        {
            var wrappedSender = new ActiveObjectNetworkSender(new StandardActiveObjectFactory(1), new TcpClientSyncNetworkSender());
            return new FramerNetworkSender(wrappedSender, _framerFactory.MakeFramer());
        }
    }
}
