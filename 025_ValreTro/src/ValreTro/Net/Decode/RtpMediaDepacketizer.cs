using System;
using System.Collections.Generic;
using FENVAVEL.Inputs;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp.Response;

namespace ValreTro.Net.Decode
{
    /// <summary>
    /// Plays one track of an RTSP stream (H.264 video or audio) through the RTSP and RTP clients
    /// of the base, decrypting with the context the stream's SDP names, and raises each frame the
    /// base assembles: an H264Frame (Annex B) for video, an AudioPacket for audio.
    /// </summary>
    public class RtpMediaDepacketizer : RtpDepacketizerBase
    {
        private bool _isVideo;

        public event EventHandler<MediaDataBaseEventArgs> MediaDataEvent = (s, e) => { };

        public RtpMediaDepacketizer(string username, string password, RtpOptions rtpOptions)
            : base(username, password, rtpOptions)
        {
        }

        /// <summary>
        /// Whether the stream described to this track also has an audio track.
        /// </summary>
        public bool HasAudioStream
        {
            get
            {
                var rtspClient = _rtspClient;
                return rtspClient != null && rtspClient.HasAudioStream();
            }
        }

        /// <summary>
        /// Describes, sets up and plays the track, then receives it. Returns 200 once it plays;
        /// otherwise the status of the server's last answer (401 when it refused the login), or
        /// -1 when there was none, and the RTSP connection is closed.
        /// </summary>
        public int Startup(NetworkStreamInfo streamInfo)
        {
            _isVideo = streamInfo.IsVideo;
            try
            {
                if (DescribeRtsp(streamInfo) && SetupAndPlayRtsp() && FinishRtsp())
                {
                    return 200;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Playing {0} failed", streamInfo);
            }

            return CloseRtspClient();
        }

        /// <summary>
        /// Closes the RTSP connection of a track that did not start, which Shutdown leaves to a
        /// running one, and returns the status of the server's last answer.
        /// </summary>
        private int CloseRtspClient()
        {
            lock (Locker)
            {
                var rtspClient = _rtspClient;
                if (rtspClient == null)
                {
                    return -1;
                }

                int status = -1;
                if (!string.IsNullOrEmpty(rtspClient.Response))
                {
                    var response = new RtspResponse();
                    response.Parse(rtspClient.Response);
                    status = response.ResponseCode;
                }

                rtspClient.Shutdown(null);
                _rtspClient = null;
                return status;
            }
        }

        protected override void AssembleMediaFromRtp(List<RtpPacketEventArgs> rtpPackets)
        {
            MediaData = _isVideo ? new H264Frame() : (MediaData)new AudioPacket { Format = AudioPacket.AudioFormat.Aac, SampleRate = ClockRate };
            base.AssembleMediaFromRtp(rtpPackets);
            if (_isVideo)
            {
                // the frame's loss, and this frame's share of it to the sender as a receiver report
                var frame = (H264Frame)MediaData;
                GetMissingPacketStats(rtpPackets, out frame.numPacketsLost, out double fractionMissing, out frame.averagePacketLossFraction);
                SendRtcpReport(fractionMissing);
            }
            if (MediaData.Media != null)
            {
                MediaDataEvent(this, new MediaDataBaseEventArgs { mediaData = MediaData });
            }
        }
    }
}
