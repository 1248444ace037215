namespace ValreTro.Net.Sdp
{
    /// <summary>
    /// The transport protocol of an SDP "m=" line (RFC 4566 5.14: "RTP/AVP", "RTP/SAVP", "udp").
    /// </summary>
    public enum TransportProtocol
    {
        RTP_AVP,
        RTP_SAVP,
        UDP
    }
}
