/*
 * Plays a URL through a media file player and forwards its H264 and audio frames to the context.
 * It tracks position, duration and paused state to answer queries. Seeks are held while playback
 * is paused and applied on the next play. Player events are subscribed and Init is called on
 * enter; on exit they are unsubscribed and the player is stopped and deinitialized.
 */
using FENVAVEL.Inputs.MediaFilePlayer;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device;
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class VideoStreamingState : StateBase
    {
        private readonly IMediaFilePlayer _mediaFilePlayer;
        /// <summary>
        /// Updated by play-position reports and immediately by seeks; duration stays 0 until the
        /// player raises VideoStarted.
        /// </summary>
        private double _currentPlayPosition;
        private double _duration;

        private bool _isPaused;
        private bool _hasPendingSeek;
        private double _pendingSeek;

        public VideoStreamingState(IMediaFilePlayer mediaFilePlayer)
        {
            _mediaFilePlayer = mediaFilePlayer;

            // Handlers are attached before Init, so they are in place for events from then on.
            // This runs after the base rotation reset.
            AddOnEnterWork(() =>
            {
                _mediaFilePlayer.VideoStarted += MediaFilePlayerOnVideoStarted;
                _mediaFilePlayer.VideoFrameAvaliable += MediaFilePlayerOnVideoFrameAvaliable;
                _mediaFilePlayer.AudioFrameAvaliable += MediaFilePlayerOnAudioFrameAvaliable;
                _mediaFilePlayer.FileFinished += MediaFilePlayerOnFileFinished;

                _mediaFilePlayer.Init();
            });

            AddOnExitWork(() =>
            {
                _mediaFilePlayer.VideoStarted -= MediaFilePlayerOnVideoStarted;
                _mediaFilePlayer.VideoFrameAvaliable -= MediaFilePlayerOnVideoFrameAvaliable;
                _mediaFilePlayer.AudioFrameAvaliable -= MediaFilePlayerOnAudioFrameAvaliable;
                _mediaFilePlayer.FileFinished -= MediaFilePlayerOnFileFinished;

                _mediaFilePlayer.Stop();
                _mediaFilePlayer.Deinit();
            });
        }

        private void MediaFilePlayerOnFileFinished()
        {
            Context.OnVideoControlCommand(Inputs.VideoControlCommand.Finished);
        }

        private void MediaFilePlayerOnVideoStarted(Inputs.MediaFilePlayer.VideoData videoData)
        {
            _duration = videoData.DurationInSeconds;
            
            Context.OnSetRotationAngle(new RotationAngle(videoData.Rotation));
        }

        private void MediaFilePlayerOnVideoFrameAvaliable(H264Frame h264Frame)
        {
            Context.OnMultimediaDataAvaliable(new MultimediaData(h264Frame, h264Frame.ContainsNewSettings));
        }

        private void MediaFilePlayerOnAudioFrameAvaliable(AudioPacket audioPacket)
        {
            Context.OnMultimediaDataAvaliable(new MultimediaData(audioPacket, false));
        }

        public override void OnVideoStart(VideoStartData videoStartData)
        {
            _mediaFilePlayer.Play(videoStartData.Url, videoStartData.StartPosition);

            // Rates below 0.01 count as paused, e.g. StartRate 0 starts paused and 1 starts
            // playing.
            if (videoStartData.StartRate < 0.01)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        public override void OnPlayPositionUpdated(double playPositionInSeconds)
        {
            Log.Debug("Setting Play Position to {0}", playPositionInSeconds);

            _currentPlayPosition = playPositionInSeconds;
        }

        public override VideoQueryData OnVideoQuery()
        {
            return new VideoQueryData(_currentPlayPosition, _duration, _isPaused);
        }

        public override VideoScrubData OnVideoScrub()
        {
            return new VideoScrubData(_currentPlayPosition, _duration);
        }

        public override void OnVideoSeek(VideoSeekData videoSeekData)
        {
            // Only the first seek of a burst pauses and clears the buffer; later ones just move
            // the target. For example, seeks to 30 then 45, then a rate of 1, give one Pause and
            // ClearBuffer, then Seek(45) and Play. The position is set at once, so queries report
            // the target before playback catches up.
            if (!_hasPendingSeek)
            {
                _hasPendingSeek = true;
                Pause();
                Context.OnVideoControlCommand(Inputs.VideoControlCommand.ClearBuffer);    
            }

            _pendingSeek          = videoSeekData.SeekPositionInSeconds;
            _currentPlayPosition  = videoSeekData.SeekPositionInSeconds;
        }

        public override void OnVideoRate(VideoRateData videoRateData)
        {
            // A lower threshold than OnVideoStart uses, 0.005.
            if (videoRateData.PlaybackRate < 0.005D)
            {
                Pause();
            }
            else
            {
                Play();    
            }
        }

        private void Play()
        {
            // Applies the held seek once and clears the flag, so later plays do not seek again.
            if (_hasPendingSeek)
            {
                _mediaFilePlayer.Seek(_pendingSeek);
                _hasPendingSeek = false;
            }

            _isPaused = false;
            Context.OnVideoControlCommand(Inputs.VideoControlCommand.Play);
        }

        private void Pause()
        {
            _isPaused = true;
            Context.OnVideoControlCommand(Inputs.VideoControlCommand.Pause);
        }

        /// <summary>
        /// Demuxing is paused while the downstream buffer is full and resumed when it drains.
        /// </summary>
        public override void OnBufferFull()
        {
            _mediaFilePlayer.PauseDemuxing();
        }

        public override void OnBufferNotFull()
        {
            _mediaFilePlayer.ResumeDemuxing();
        }
    }
}
