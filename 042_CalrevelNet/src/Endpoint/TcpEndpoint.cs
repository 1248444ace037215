/*
 * Wraps an IPEndPoint as a connectable TCP endpoint; two instances are equal when their port and
 * address match.
 */
using System;
using System.Net;

namespace Calrevel.Net.Endpoint
{
    public class TcpEndpoint : EndpointBase<IPEndPoint>
    {
        public TcpEndpoint(IPEndPoint endpoint) : base(endpoint)
        {}

        public override bool Equals(object obj)
        {
            var tcpEndpoint = obj as TcpEndpoint;

            if (tcpEndpoint == null)
                return false;

            return Endpoint.Port == tcpEndpoint.Endpoint.Port
                && Endpoint.Address.Equals(tcpEndpoint.Endpoint.Address);
        }
    }
}
