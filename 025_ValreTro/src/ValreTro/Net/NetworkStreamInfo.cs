using ValreTro.Net.Rtsp;

namespace ValreTro.Net
{
    /// <summary>
    /// Where and how to receive one RTSP media stream: the RTSP server and URL, the local RTP
    /// and RTCP ports, video or audio, and UDP or TCP.
    /// </summary>
    public class NetworkStreamInfo
    {
        public string RtspServer { get; set; }

        public int RtspPort { get; set; }

        public string RtspUrl { get; set; }

        public int RtpPort { get; set; }

        public int RtcpPort { get; set; }

        public bool IsVideo { get; set; }

        public LowerTransport LowerTransport { get; set; }

        public override string ToString()
        {
            return string.Format("rtsp://{0}:{1}/{2} ({3} {4}, RTP {5}, RTCP {6})", RtspServer, RtspPort, RtspUrl,
                                 IsVideo ? "video" : "audio", LowerTransport, RtpPort, RtcpPort);
        }
    }
}
