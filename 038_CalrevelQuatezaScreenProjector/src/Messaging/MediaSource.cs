namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// How a client sends its video: an MPEG-2 transport stream over UDP, or framed H.264 over TCP.
    /// </summary>
    public enum MediaSource
    {
        Mpeg2Ts,
        H264Tcp
    }
}
