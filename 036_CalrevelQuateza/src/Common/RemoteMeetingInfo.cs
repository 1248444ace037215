/*
 * Holds the viewing details of one remote meeting together with a track number, transport protocol
 * and RTP options, and turns them into a NetworkStreamInfo that says where to open the RTSP
 * session and which RTP/RTCP ports to use. CreateNetworkStreamInfo picks the lower transport from
 * the protocol and starts from the connection host and the internal RTSP port. For external
 * meetings it replaces both with the external IP and port. It then picks one RTP/RTCP port pair
 * out of six: audio, video track 0 (the A ports) or any other video track (the B ports), each in
 * an internal or an external variant.
 */
using Fix.Jalvera.Quateza.Common.Meetings;
using ValreTro.Net;
using ValreTro.Common;
using Calrevel.Quateza.Inputs.Video;
using ValreTro.Net.Rtsp;

namespace Calrevel.Quateza.Common
{
    public class RemoteMeetingInfo
    {
        /// <summary>
        /// Source of the host, the credentials and every port number; the properties below read
        /// through it on each access rather than keeping their own copies.
        /// </summary>
        public readonly MeetingViewingInfo MeetingViewingInfo;
        readonly Protocol _meetingProtocol;

        /// <summary>
        /// Always the connection host, even for external meetings, where CreateNetworkStreamInfo
        /// connects to the external IP instead.
        /// </summary>
        public string Host { get { return MeetingViewingInfo.ConnectionInfo.Host; } }
        public string RtspUsername { get { return MeetingViewingInfo.RtspUsername; } }
        public string RtspPassword { get { return MeetingViewingInfo.RtspPassword; } }
        /// <summary>
        /// For video, 0 selects the A ports and any other value, negatives included, selects the B
        /// ports; audio ignores it.
        /// </summary>
        public int Track { get; private set; }
        public RtpOptions RtpOptions { get; private set; }

        public RemoteMeetingInfo(MeetingViewingInfo meetingViewingInfo, int track, Protocol meetingProtocol,
            RtpOptions rtpOptions)
        {
            _meetingProtocol = meetingProtocol;
            MeetingViewingInfo = meetingViewingInfo;
            Track = track;
            RtpOptions = rtpOptions;
        }

        public override string ToString()
        {
            return string.Format("'{0}' {1}, Track {2}", 
                MeetingViewingInfo,
                _meetingProtocol, 
                Track);
        }

        public NetworkStreamInfo CreateNetworkStreamInfo(string rtspUrl, bool isVideo)
        {
            var streamInfo = new NetworkStreamInfo
            {
                RtspUrl = rtspUrl,
                LowerTransport = _meetingProtocol == Protocol.TCP ? LowerTransport.TCP : LowerTransport.UDP,
                RtspServer = MeetingViewingInfo.ConnectionInfo.Host,
                IsVideo = isVideo,
                RtspPort = MeetingViewingInfo.NetworkSettings.RtspPort
            };

            // The external IP and port overwrite the internal defaults set just above, so the
            // internal host is never used for an external meeting.
            if (MeetingViewingInfo.IsExternal)
            {
                streamInfo.RtspServer = MeetingViewingInfo.NetworkSettings.ExternalIP;
                streamInfo.RtspPort = MeetingViewingInfo.NetworkSettings.ExternalRtspPort;
            }

            if (isVideo)
            {
                // For example, Track 1 on an internal meeting yields RtpPortB/RtcpPortB, and on an
                // external meeting ExternalRtpPortB/ExternalRtcpPortB.
                if (Track == 0)
                {
                    if (!MeetingViewingInfo.IsExternal)
                    {
                        streamInfo.RtpPort = MeetingViewingInfo.NetworkSettings.RtpPortA;
                        streamInfo.RtcpPort = MeetingViewingInfo.NetworkSettings.RtcpPortA;
                    }
                    else
                    {
                        streamInfo.RtpPort = MeetingViewingInfo.NetworkSettings.ExternalRtpPortA;
                        streamInfo.RtcpPort = MeetingViewingInfo.NetworkSettings.ExternalRtcpPortA;
                    }
                }
                else
                {
                    if (!MeetingViewingInfo.IsExternal)
                    {
                        streamInfo.RtpPort = MeetingViewingInfo.NetworkSettings.RtpPortB;
                        streamInfo.RtcpPort = MeetingViewingInfo.NetworkSettings.RtcpPortB;
                    }
                    else
                    {
                        streamInfo.RtpPort = MeetingViewingInfo.NetworkSettings.ExternalRtpPortB;
                        streamInfo.RtcpPort = MeetingViewingInfo.NetworkSettings.ExternalRtcpPortB;
                    }
                }
            }
            else
            {
                // The audio ports are fixed per meeting and do not depend on Track.
                if (!MeetingViewingInfo.IsExternal)
                {
                    streamInfo.RtpPort = MeetingViewingInfo.NetworkSettings.RtpAudio;
                    streamInfo.RtcpPort = MeetingViewingInfo.NetworkSettings.RtcpAudio;
                }
                else
                {
                    streamInfo.RtpPort = MeetingViewingInfo.NetworkSettings.ExternalRtpAudio;
                    streamInfo.RtcpPort = MeetingViewingInfo.NetworkSettings.ExternalRtcpAudio;
                }
            }

            return streamInfo;
        }


    }
}
