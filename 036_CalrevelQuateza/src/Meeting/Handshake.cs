/*
 * Holds a remote peer's identity and network endpoint, and serves as both remote host info and
 * remote viewer info. ToString puts every field on one line, GetHandshakeMessageResponseName
 * builds a per-handshake reply name from the fixed message name, and MakeConnectionInfo turns the
 * endpoint fields into a ConnectionInfo.
 */
using FENVAVEL.Meeting;
using Calrevel.Messaging;

namespace Calrevel.Quateza.Meeting
{
    /// <summary>
    /// Class encapsulating the handshake information for remote hosts and remote viewers.
    /// </summary>
    public class Handshake : IRemoteHostInfo, IRemoteViewerInfo
    {
        public string HandshakeId { get; set; }
        public string ConnectionId { get; set; }
        public string ConnectionName { get; set; }
        public int Version { get; set; }
        public string IxrinixName { get; set; }
        public string IxrinixLocation { get; set; }
        public string SerialNumber { get; set; }
        public string Hostname { get; set; }
        public int Port { get; set; }
        public bool IsSecure { get; set; }
        public bool IsExternal { get; set; }

        public override string ToString()
        {
            return string.Format("{0} '{1}' '{2}' Version:{3} {4} ({5}) SN:{6} [{7}:{8} Secure:{9} External:{10}]",
                HandshakeId, ConnectionName, ConnectionId, Version, IxrinixName, IxrinixLocation, SerialNumber,
                Hostname, Port, IsSecure, IsExternal);
        }

        public static string GetHandshakeMessageName()
        {
            return "Handshake";
        }

        public string GetHandshakeMessageResponseName()
        {
            // The HandshakeId suffix gives each handshake its own reply name: an id of "abc"
            // yields "Handshake-abc". A null id is formatted as empty, giving "Handshake-".
            return string.Format("{0}-{1}", GetHandshakeMessageName(), HandshakeId);
        }

        public ConnectionInfo MakeConnectionInfo()
        {
            // Only Hostname, Port and IsSecure go into the connection; the identity fields stay on
            // the handshake.
            return new ConnectionInfo(Hostname, Port, IsSecure);
        }
    }
}
