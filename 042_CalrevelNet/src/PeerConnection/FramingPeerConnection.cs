/*
 * Adds message framing on top of another peer connection. Outgoing data is length-framed before it
 * is sent. Incoming chunks are fed to the framer, so DataReceived fires once per complete message
 * rather than once per network read. Start and Close pass straight through, and Closed is raised
 * again with this wrapper as the sender.
 */
using System;
using Calrevel.Net.Framing;

namespace Calrevel.Net.PeerConnection
{
    public class FramingPeerConnection : IPeerConnection
    {
        public event Action<IPeerConnection, byte[]> DataReceived = (b, d) => { };
        public event Action<IPeerConnection, bool> Closed = (b, d) => { };

        private IFramer _framer;

        private IPeerConnection _wrappedPeerConnection;

        public FramingPeerConnection(IFramer framer, IPeerConnection wrappedPeerConnection)
        {
            _framer = framer;
            _wrappedPeerConnection = wrappedPeerConnection;

            _wrappedPeerConnection.DataReceived += OnDataReceived;
            _wrappedPeerConnection.Closed += (p, b) => Closed(this, b);
        }

        public override string ToString()
        {
            return string.Format("Framed {0}", _wrappedPeerConnection);
        }

        private void OnDataReceived(IPeerConnection peer, byte[] data)
        {
            _framer.AddPayload(data);

            // One chunk can yield no message, one, or several; partial data stays in the framer
            // until later chunks complete it.
            while (_framer.IsFrameAvaliable())
            {
                DataReceived(this, _framer.GetNextPayload());
            }
        }

        public void Start()
        {
            _wrappedPeerConnection.Start();
        }

        public void SendData(byte[] data)
        {
            _wrappedPeerConnection.SendData(_framer.Frame(data));
        }

        public void Close()
        {
            _wrappedPeerConnection.Close();
        }
    }
}
