/*
 * Reassembles frames from a raw byte stream: every chunk from the wrapped listener is fed into one
 * framer, and each complete payload the framer yields is passed on.
 */
using System;
using System.Net;
using Calrevel.Net.Framing;

namespace Calrevel.Net.Simplex.NetworkListener
{
    public class FramerNetworkListener : INetworkListener
    {
        // fields
        private INetworkListener _wrappedListener { get; set; }
        private IFramer _framer { get; set; }

        // construction
        public FramerNetworkListener(INetworkListener wrappedListener, IFramer framer)
        {
            _wrappedListener = wrappedListener;
            _framer = framer;
        }

        // INetworkListener implementation
        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            _wrappedListener.Listen((data, from, to) =>
            {
                _framer.AddPayload(data);

                // Zero, one or several callbacks can follow a chunk, because bytes are held until
                // a frame completes. The single framer is shared by every sender, and a frame
                // built from several chunks is reported with the endpoints of the chunk that
                // completed it.
                while (_framer.IsFrameAvaliable())
                {   
                    callback(_framer.GetNextPayload(), from, to);
                }
            });
        }

        public void Stop()
        {
            _wrappedListener.Stop();
        }
    }
}
