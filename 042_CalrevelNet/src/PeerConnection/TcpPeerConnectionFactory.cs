/*
 * Turns a connected TcpClient into a framed peer connection. It sets socket options, wraps the
 * client's network stream in an AsyncCallbackStreamPeerConnection with a 64 KiB read buffer, and
 * puts a new framer on top. The returned wrapper closes the client once the connection raises
 * Closed.
 */
using System.Net.Sockets;
using Calrevel.Net.Framing;

namespace Calrevel.Net.PeerConnection
{
    public class TcpPeerConnectionFactory
    {
        private IFramerFactory _framerFactory;

        public TcpPeerConnectionFactory(IFramerFactory framerFactory)
        {
            _framerFactory = framerFactory;
        }

        public IPeerConnection MakePeer(TcpClient client)
        {
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            client.Client.SendBufferSize = 32768;
            client.Client.ReceiveBufferSize = 32768;
            client.Client.NoDelay = true;

            var framer = _framerFactory.MakeFramer();
            var stream = new AsyncCallbackStreamPeerConnection(client.GetStream(), string.Format("TCP Stream Peer to '{0}'", client.Client.RemoteEndPoint), 65536);
            var framingPeer = new FramingPeerConnection(framer, stream);

            framingPeer.Closed += (p, b) => client.Close();

            return framingPeer;
        }
    }
}
