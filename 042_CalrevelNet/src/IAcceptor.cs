/*
 * Per-endpoint listening contract, implemented by TcpAcceptor, which reports each accepted
 * connection through a callback.
 */
using System;

namespace Calrevel.Net
{
    public interface IAcceptor
    {
        bool CanHandleEndpoint(IEndpoint endpoint);

        bool Listen(IEndpoint endpoint, Action<IPeerConnection> peerConnectionAccepted);

        void Stop(IEndpoint endpoint);

        void StopAll();
    }
}
