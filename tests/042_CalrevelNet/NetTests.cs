using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calrevel.Net;
using Calrevel.Net.Acceptor;
using Calrevel.Net.Connector;
using Calrevel.Net.Endpoint;
using Calrevel.Net.Framing.FramerFactory;
using Calrevel.Net.PeerConnection;
using Calrevel.Net.Simplex;
using Calrevel.Net.Simplex.NetworkCommunicationFactory;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;
using Xunit;

namespace Tests.Net
{
    public class NetTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private static IPEndPoint FreeEndpoint(SocketType type)
        {
            using (var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return (IPEndPoint)s.LocalEndPoint;
            }
        }

        [Fact]
        public void FramedMessagesGoThroughAcceptorAndConnectorAndBackWhole()
        {
            var factory = new TcpPeerConnectionFactory(new LengthPrefixFramerFactory());
            var acceptor = new TcpAcceptor(factory);
            var endpoint = new TcpEndpoint(FreeEndpoint(SocketType.Stream));
            Assert.True(acceptor.Listen(endpoint, peer => { peer.DataReceived += (p, d) => p.SendData(d); peer.Start(); }));
            Assert.False(acceptor.Listen(new TcpEndpoint(endpoint.Endpoint), p => { }));
            try
            {
                var echoed = new BlockingCollection<byte[]>();
                var connected = new BlockingCollection<IPeerConnection>();
                new TcpConnector(factory).Connect(endpoint, (r, p) => { Assert.Equal(ConnectionResult.Successful, r); connected.Add(p); });
                Assert.True(connected.TryTake(out var client, Wait));
                client.DataReceived += (p, d) => echoed.Add(d);
                client.Start();

                // larger than the 64 KB read buffer, so the frame arrives in pieces
                var big = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
                client.SendData(big);
                client.SendData(new byte[] { 1, 2, 3 });

                Assert.True(echoed.TryTake(out var first, Wait));
                Assert.Equal(big, first);
                Assert.True(echoed.TryTake(out var second, Wait));
                Assert.Equal(new byte[] { 1, 2, 3 }, second);
                client.Close();
            }
            finally { acceptor.StopAll(); }
        }

        [Theory]
        [InlineData(SocketType.Dgram)]
        [InlineData(SocketType.Stream)]
        public void SimplexSenderReachesListener(SocketType type)
        {
            var protocols = new DefaultProtocolCommunicationFactory();
            var factory = type == SocketType.Dgram ? protocols.UDP : protocols.TCP;
            var ep = FreeEndpoint(type);
            var received = new BlockingCollection<byte[]>();
            var listener = factory.CreateNetworkListener(ep);
            listener.Listen((data, from, to) => received.Add(data));
            var sender = factory.CreateNetworkSender();
            try
            {
                System.Threading.Thread.Sleep(200); // the TCP listener starts on its own thread
                Assert.True(sender.Open(ep));
                var sent = new BlockingCollection<int>();
                sender.Send(new byte[] { 10, 20, 30 }, sent.Add);
                sender.Send(new byte[] { 40 }, sent.Add);

                Assert.True(received.TryTake(out var a, Wait));
                Assert.True(received.TryTake(out var b, Wait));
                Assert.Equal(new byte[] { 10, 20, 30 }, a);
                Assert.Equal(new byte[] { 40 }, b);
                Assert.True(sent.TryTake(out var count, Wait));
                Assert.True(count > 0);
            }
            finally { sender.Close(); listener.Stop(); }
        }

        [Fact]
        public void AnEmptyDatagramDoesNotStopTheUdpListener()
        {
            var ep = FreeEndpoint(SocketType.Dgram);
            var received = new BlockingCollection<byte[]>();
            var listener = new DefaultProtocolCommunicationFactory().UDP.CreateNetworkListener(ep);
            listener.Listen((data, from, to) => received.Add(data));
            try
            {
                using (var sender = new UdpClient())
                {
                    sender.Send(new byte[0], 0, ep);
                    sender.Send(new byte[] { 1, 2, 3 }, 3, ep);
                }
                byte[] next;
                do { Assert.True(received.TryTake(out next, Wait)); } while (next.Length == 0);
                Assert.Equal(new byte[] { 1, 2, 3 }, next);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void SendingToAClosedPortReportsFailure()
        {
            var ep = FreeEndpoint(SocketType.Stream);

            var result = new BlockingCollection<ConnectionResult>();
            new TcpConnector(new TcpPeerConnectionFactory(new LengthPrefixFramerFactory()))
                .Connect(new TcpEndpoint(ep), (r, p) => result.Add(r));
            Assert.True(result.TryTake(out var r1, Wait));
            Assert.Equal(ConnectionResult.Error, r1);

            var sender = new TimeoutNetworkCommunicationFactory(0.5, new DefaultProtocolCommunicationFactory().TCP).CreateNetworkSender();
            var sent = new BlockingCollection<int>();
            sender.Open(ep);
            sender.Send(new byte[] { 1 }, sent.Add);
            Assert.True(sent.TryTake(out var count, Wait));
            Assert.Equal(0, count);
            Assert.False(sender.IsOpen);
            sender.Close();
        }
    }
}
