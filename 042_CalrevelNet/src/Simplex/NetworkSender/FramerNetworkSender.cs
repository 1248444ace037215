/*
 * Wraps each outgoing payload with a framer before handing it to another sender, so a receiver can
 * split the byte stream back into payloads.
 */
using System;
using System.Net;
using Calrevel.Net.Framing;

namespace Calrevel.Net.Simplex.NetworkSender
{
    public class FramerNetworkSender : INetworkSender
    {
        // fields
        private INetworkSender _wrappedSender { get; set; }
        private IFramer _framer { get; set; }
        
        // construction
        public FramerNetworkSender(INetworkSender senderToWrap, IFramer framer)
        {
            _wrappedSender = senderToWrap;
            _framer = framer;
        }
        
        // INetworkSender implementation
        public bool IsOpen
        {
            get { return _wrappedSender.IsOpen; }
        }

        public bool Open(IPEndPoint destinationEP)
        {
            return _wrappedSender.Open(destinationEP);
        }

        public void Close()
        {
            _wrappedSender.Close();
        }

        public void Send(byte[] payload, Action<int> callback)
        {
            // The callback receives the wrapped sender's count, which refers to the framed bytes,
            // so it need not equal payload.Length.
            _wrappedSender.Send(_framer.Frame(payload), callback);
        }

    }
}
