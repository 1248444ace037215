namespace ValreTro.Net.Rtcp
{
    public delegate void RtcpReceiverReportReceivedHandler(object sender, RtcpReceiverReportEventArgs eventArgs);
}
