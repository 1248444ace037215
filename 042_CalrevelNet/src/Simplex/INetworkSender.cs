/*
 * Sender contract: open toward a destination endpoint, then send with a callback that takes an
 * int.
 */
using System;
using System.Net;

namespace Calrevel.Net.Simplex
{
    public interface INetworkSender
    {
        bool IsOpen { get; }

        bool Open(IPEndPoint destinationEP);

        void Close();

        void Send(byte[] payload, Action<int> callback);
    }
}
