namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// The video protocol a connection response asks the client to stream.
    /// </summary>
    public enum Protocol
    {
        SPP_4_5_H264,
        SPP_4_8_H265
    }
}
