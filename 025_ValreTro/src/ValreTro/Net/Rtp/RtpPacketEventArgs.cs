using System;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// Carries one received RTP packet.
    /// </summary>
    public class RtpPacketEventArgs : EventArgs
    {
        public RtpPacket Packet { get; set; }
    }
}
