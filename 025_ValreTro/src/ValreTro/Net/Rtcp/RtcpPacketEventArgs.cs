using System;

namespace ValreTro.Net.Rtcp
{
    /// <summary>
    /// Carries one received RTCP sender report.
    /// </summary>
    public class RtcpPacketEventArgs : EventArgs
    {
        public RtcpPacket Packet { get; set; }
    }
}
