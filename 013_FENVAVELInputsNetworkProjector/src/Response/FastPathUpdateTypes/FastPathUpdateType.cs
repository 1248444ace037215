/*
 * Base for fast-path update objects: it holds the RDPProtocol that each Create assigns and returns
 * it through Rdp(). Process throws MissingMethodException unless a subclass overrides it, and the
 * static FromNetworkStream always throws.
 */
using System;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class FastPathUpdateType
    {
        protected RDPProtocol rdp;

        protected static void FromNetworkStream(NetworkStream ns)
        {
            throw new MissingMethodException();
        }
        public virtual void Process(RDPProtocol rdp)
        {
            throw new MissingMethodException();
        }
        public RDPProtocol Rdp()
        {
            return rdp;
        }
    }
}
