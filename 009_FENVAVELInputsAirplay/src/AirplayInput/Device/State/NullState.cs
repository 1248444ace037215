/*
 * Implements every IState event as a no-op, so a state built on it ignores all input. The two
 * queries still return objects rather than null: OnVideoScrub gives VideoScrubData(0, 0) and
 * OnVideoQuery gives VideoQueryData(0, 0, true).
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class NullState : IState
    {
        /// <summary>
        /// Only OnEnter is virtual; subclasses such as DisconnectedState can act on entry but
        /// cannot override the event handlers, which stay no-ops.
        /// </summary>
        public virtual void OnEnter(IContext context)
        {
        }

        public void OnExit()
        {
        }

        public void OnMirroringStarting()
        {
        }

        public void OnMirroringCodec(CodecData codecData)
        {
        }

        public void OnMirroringData(MirrorData mirrorData)
        {
        }

        public void OnAudioStart(AudioStartData audioStartData)
        {
        }

        public void OnAudioData(AudioData audioData)
        {
        }

        public void OnVolumeUpdated(Volume volume)
        {
        }

        public void OnVideoStarting()
        {
        }

        public void OnVideoStart(VideoStartData videoStartData)
        {
        }

        public VideoScrubData OnVideoScrub()
        {
            return new VideoScrubData(0, 0);
        }

        public VideoQueryData OnVideoQuery()
        {
            return new VideoQueryData(0, 0, true);
        }

        public void OnVideoSeek(VideoSeekData videoSeekData)
        {
        }

        public void OnVideoRate(VideoRateData videoRateData)
        {
        }

        public void OnPhotoStarting()
        {
        }

        public void OnShowPhoto(PhotoData photoData)
        {
        }

        public void OnBlackFrame()
        {
        }

        public void OnSetName(DeviceName deviceName)
        {
        }

        public void OnAlive()
        {
        }

        /// <summary>
        /// A disconnect event is ignored here; DisconnectedState reports disconnection from OnEnter
        /// instead.
        /// </summary>
        public void OnDisconnected()
        {
        }

        public void OnBufferFull()
        {
        }

        public void OnBufferNotFull()
        {
        }

        public void OnPlayPositionUpdated(double playPositionInSeconds)
        {
        }
    }
}
