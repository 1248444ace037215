/*
 * Callbacks from the mirroring SDK for device connection, liveness, mirroring, audio, photos,
 * slideshows, video playback and logging. Each start callback for mirroring, audio and video
 * returns a handle object that the SDK then passes to the data and control callbacks of that
 * stream, while the stop callbacks take only the DeviceId. OnDeviceConnected's return value
 * decides whether a device may connect.
 */
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public enum LogLevel
    {
        /// <summary>
        /// Values follow declaration order, so LOG_ERR is 0 and LOG_DEBUG is 3; MAX_VALID_LOGLEVEL
        /// is 4, the count of real levels.
        /// </summary>
        LOG_ERR,
        LOG_INFO,
        LOG_WARN,
        LOG_DEBUG,
        MAX_VALID_LOGLEVEL
    }

    public enum ConnectionResult
    {
        DCR_Allow,
        DCR_DENY
    }

    public interface IM360Observer
    {
        void OnDevicePkGenerated(KeyPair keyPair);
        /// <summary>
        /// Returning DCR_DENY refuses the device; DCR_Allow accepts it.
        /// </summary>
        ConnectionResult OnDeviceConnected(DeviceId deviceId, DeviceName deviceName, string deviceModel, string deviceOSBuildVersion);
        void OnDeviceDeviceNameUpdated(DeviceId deviceId, DeviceName deviceName);
        void OnDeviceDisconnected(DeviceId deviceId);
        void OnDeviceKeepAliveHeartBeat(DeviceId deviceId);

        /// <summary>
        /// The returned MirroringObject is what OnMirrorRawCodec, OnMirrorRawData and
        /// OnMirrorBlackFrame later receive.
        /// </summary>
        MirroringObject OnMirrorStart(DeviceId deviceId);
        void OnMirrorRawCodec(MirroringObject mirroringObject, RawCodecData rawCodecData);
        void OnMirrorRawData(MirroringObject mirroringObject, RawMirrorData rawMirrorData);
        void OnMirrorBlackFrame(MirroringObject mirroringObject);
        void OnMirrorStop(DeviceId deviceId);

        AudioObject OnAudioStart(DeviceId deviceId, AudioStartData audioStartData);
        void OnAudioData(AudioObject audioObject, AudioData audioData);
        void OnAudioVolumeChanged(AudioObject audioObject, Volume volume);
        void OnAudioStop(DeviceId deviceId);

        void OnPhotoStart(DeviceId deviceId);
        void OnPhotoShow(DeviceId deviceId, PhotoData photoData);
        void OnPhotoStop(DeviceId deviceId);

        void OnSlideshowStart(DeviceId deviceId);
        void OnSlideshowShow(DeviceId deviceId, PhotoData photoData);
        void OnSlideshowStop(DeviceId deviceId);

        VideoObject OnVideoPushStart(DeviceId deviceId, VideoStartData videoStartData);
        /// <summary>
        /// Scrub and query return data to the SDK, so the implementer must answer with the current
        /// playback values.
        /// </summary>
        VideoScrubData OnVideoPushScrub(VideoObject videoObject);
        VideoQueryData OnVideoQueryPlayInfo(VideoObject videoObject);
        void OnVideoSeek(VideoObject videoObject, VideoSeekData videoSeekData);
        void OnVideoSetRate(VideoObject videoObject, VideoRateData videoRateData);
        void OnVideoPushStop(DeviceId deviceId);
        void OnLog(LogLevel nLevel, string log);
    }
}
