using ValreTro.Net.Rtp;

namespace ValreTro.Net.Encode
{
    /// <summary>
    /// A packetizer made an RTP packet, ready to send; index is the encoder output it came from.
    /// </summary>
    public delegate void RtpPacketCreatedEventHandler(object sender, RtpPacket rtpPacket, int index);
}
