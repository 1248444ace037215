/*
 * Outbound connection contract whose callback receives a ConnectionResult and the connection.
 */
using System;

namespace Calrevel.Net
{   
    public interface IConnector
    {
        bool CanHandleEndpoint(IEndpoint endpoint);

        void Connect(IEndpoint endpoint, Action<ConnectionResult, IPeerConnection> connectedCallback);
    }
}
