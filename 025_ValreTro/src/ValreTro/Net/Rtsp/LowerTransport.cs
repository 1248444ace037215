global using RTPTransport = ValreTro.Net.Rtsp.LowerTransport;

namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// The lower transport of an RTSP Transport header ("RTP/AVP/UDP" or "RTP/AVP/TCP"). Some
    /// callers name it RTPTransport (the alias above).
    /// </summary>
    public enum LowerTransport
    {
        UDP,
        TCP
    }
}
