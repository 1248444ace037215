using System;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Quateza.Common;
using ValreTro.Net.Decode;

namespace Calrevel.Quateza.Inputs.RemoteMeeting
{
    /// <summary>
    /// The stream of the meeting's remote presenter as an input: its H.264 video track, and its
    /// audio track where the stream has one, played over RTSP with the login of the viewing info.
    /// </summary>
    public class RemoteMeetingInput : H264InputBase
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(RemoteMeetingInput));

        private readonly RemoteMeetingInfo _remoteMeetingInfo;
        private RtpMediaDepacketizer _video;
        private RtpMediaDepacketizer _audio;
        private bool _firstVideoFrame = true;

        public RemoteMeetingInput(RemoteMeetingInfo remoteMeetingInfo)
        {
            _remoteMeetingInfo = remoteMeetingInfo;
            Name = "Remote Meeting";
            IsAudioEnabled = true;
        }

        /// <summary>
        /// The outcome of Startup: Accepted once the video plays, Rejected when the presenter
        /// refused the login, NotConnected otherwise.
        /// </summary>
        public ViewingStatus ViewingStatus { get; private set; }

        /// <summary>
        /// The presenter's encoder serves each of its outputs under its index; this one is asked
        /// for unicast.
        /// </summary>
        private string RtspUrl
        {
            get { return string.Format("{0}?U=1", _remoteMeetingInfo.Track); }
        }

        public override bool Startup()
        {
            _video = MakeDepacketizer();
            _video.MediaDataEvent += VideoOnMediaData;
            int status = _video.Startup(_remoteMeetingInfo.CreateNetworkStreamInfo(RtspUrl, true));
            ViewingStatus = status == 200 ? ViewingStatus.Accepted : status == 401 ? ViewingStatus.Rejected : ViewingStatus.NotConnected;
            Log.Info("Viewing {0}: {1} (RTSP {2})", _remoteMeetingInfo, ViewingStatus, status);
            if (ViewingStatus != ViewingStatus.Accepted)
            {
                Shutdown();
                return false;
            }

            IsRunning = true;
            if (_video.HasAudioStream)
            {
                _audio = MakeDepacketizer();
                _audio.MediaDataEvent += AudioOnMediaData;
                IsAudioSupported = _audio.Startup(_remoteMeetingInfo.CreateNetworkStreamInfo(RtspUrl, false)) == 200;
            }

            return true;
        }

        public override void Shutdown()
        {
            IsRunning = false;
            IsInputConnected = false;
            foreach (var depacketizer in new[] { _video, _audio })
            {
                if (depacketizer != null)
                {
                    depacketizer.MediaDataEvent -= VideoOnMediaData;
                    depacketizer.MediaDataEvent -= AudioOnMediaData;
                    depacketizer.Shutdown();
                }
            }
            _video = null;
            _audio = null;
        }

        public override void EnableAudio(bool isAudioEnabled)
        {
            IsAudioEnabled = isAudioEnabled;
        }

        public override string ToString()
        {
            return string.Format("RemoteMeetingInput {0} ID:{1}", _remoteMeetingInfo, ID);
        }

        private RtpMediaDepacketizer MakeDepacketizer()
        {
            return new RtpMediaDepacketizer(_remoteMeetingInfo.RtspUsername, _remoteMeetingInfo.RtspPassword, _remoteMeetingInfo.RtpOptions);
        }

        private void VideoOnMediaData(object sender, MediaDataBaseEventArgs e)
        {
            IsInputConnected = IsRunning;
            if (_firstVideoFrame)
            {
                e.mediaData.ContainsNewSettings = true;
                _firstVideoFrame = false;
            }
            OnMediaEvent(e.mediaData);
        }

        private void AudioOnMediaData(object sender, MediaDataBaseEventArgs e)
        {
            if (IsAudioEnabled)
            {
                OnMediaEvent(e.mediaData);
            }
        }
    }
}
