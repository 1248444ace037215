namespace ValreTro.Net.Sdp
{
    /// <summary>
    /// The session part of an SDP document: the origin ("o="), session name ("s=") and connection
    /// ("c=") lines.
    /// </summary>
    public class SessionDescription
    {
        public string SessionName { get; set; }

        /// <summary>
        /// Address type of the origin address.
        /// </summary>
        public AddressType AddressType { get; set; }

        public string OriginAddress { get; set; }

        /// <summary>
        /// Connection address without any "/ttl" part; "0.0.0.0" for a unicast session.
        /// </summary>
        public string ConnectionAddress { get; set; }

        public AddressType ConnectionAddressType { get; set; }
    }
}
