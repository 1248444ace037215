/*
 * Fans one receive callback out to several listeners and stops them all together, so data arriving
 * on any of them reaches the same handler. It also defines a small holder pairing a byte array
 * with an endpoint.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Calrevel.Net.Simplex.NetworkListener
{
    public class CompositeNetworkListener : INetworkListener
    {
        // fields
        private IEnumerable<INetworkListener> Listeners { get; set; }

        // construction
        public CompositeNetworkListener(IEnumerable<INetworkListener> listeners)
        {
            Listeners = listeners;
        }

        // INetworkListener implementation
        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            // The sequence is enumerated afresh on each call. If one listener's Listen throws, the
            // listeners after it are not started.
            foreach (INetworkListener listener in Listeners)
            {
                listener.Listen(callback);
            }
        }

        public void Stop()
        {
            foreach(INetworkListener listener in Listeners)
            {
                listener.Stop();
            }
        }
    }

    public class DataEndPoint
    {
        public byte[] Data { get; set; }
        public IPEndPoint EndPoint { get; set; }
    }
}
