/*
 * Two-way connection contract: received bytes and closure arrive as events, and outgoing bytes go
 * through SendData.
 */
using System;

namespace Calrevel.Net
{
    public interface IPeerConnection
    {
        event Action<IPeerConnection, byte[]> DataReceived;

        event Action<IPeerConnection, bool> Closed;

        void Start();

        void SendData(byte[] data);

        void Close();
    }
}
