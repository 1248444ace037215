/*
 * Listener contract that passes received bytes, together with two IPEndPoint values, to a
 * callback.
 */
using System;
using System.Net;

namespace Calrevel.Net.Simplex
{
    public interface INetworkListener
    {
        void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback);
        void Stop();
    }
}
