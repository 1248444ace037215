using ValreTro.Net.Rtcp;

namespace ValreTro.Net.Encode
{
    /// <summary>
    /// A packetizer made an RTCP packet (a sender report), ready to send.
    /// </summary>
    public delegate void RtcpPacketCreatedEventHandler(object sender, RtcpPacket rtcpPacket);
}
