namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// The transport protocol of an RTSP Transport header: "RTP/AVP", or "RTP/SAVP" for SRTP.
    /// Multicast is the name a forwarded multicast stream uses for plain RTP/AVP and has its value.
    /// </summary>
    public enum SetupTransport
    {
        RTP_AVP,
        RTP_SAVP,

        Multicast = RTP_AVP
    }
}
