using System;

namespace ValreTro.Net.Rtcp
{
    /// <summary>
    /// Carries one received RTCP receiver report.
    /// </summary>
    public class RtcpReceiverReportEventArgs : EventArgs
    {
        public RtcpReceiverReport Packet { get; set; }
    }
}
