/*
 * Commands a device state receives from the session. OnEnter hands over the context that the state
 * then calls back into, and OnExit ends its active period. The remaining members are media,
 * playback, buffer and connection notifications.
 */
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device
{
    public interface IState
    {
        void OnEnter(IContext context);
        void OnExit();

        void OnMirroringStarting();
        void OnMirroringCodec(CodecData codecData);
        void OnMirroringData(MirrorData mirrorData);

        void OnAudioStart(AudioStartData audioStartData);
        void OnAudioData(AudioData audioData);
        void OnVolumeUpdated(Volume volume);

        void OnVideoStart(VideoStartData videoStartData);
        /// <summary>
        /// These two are the only members that return data. StateBase answers both with zero values
        /// when a state does not override them.
        /// </summary>
        VideoScrubData OnVideoScrub();
        VideoQueryData OnVideoQuery();
        void OnVideoSeek(VideoSeekData videoSeekData);
        void OnVideoRate(VideoRateData videoRateData);

        void OnPhotoStarting();
        void OnShowPhoto(PhotoData photoData);

        void OnBlackFrame();

        void OnSetName(DeviceName deviceName);
        void OnAlive();
        void OnDisconnected();
        void OnBufferFull();
        void OnBufferNotFull();
        void OnPlayPositionUpdated(double playPositionInSeconds);
    }
}
