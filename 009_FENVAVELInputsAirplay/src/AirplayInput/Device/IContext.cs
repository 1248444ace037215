/*
 * Contract that states use to drive the device state machine: they switch states through it and
 * push media, photos, volume, rotation, resolution, playback commands and connection status
 * outward.
 */
using System.Drawing;
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device
{
    public interface IContext
    {
        void MoveToState<T>() where T : IState;
        /// <summary>
        /// StateBase uses this variant for show-photo and video-start commands, and plain
        /// MoveToState for starting and disconnect notifications.
        /// </summary>
        void MoveToStateAndReissueLastCommand<T>() where T : IState;

        void OnSetStaleDetectionEnabled(bool isEnabled);
        void OnMultimediaDataAvaliable(MultimediaData multimediaData);
        void OnPhotoDataAvaliable(UncompressedVideoFrame frame);
        void OnAudioStarting();
        void OnSetVolume(Volume volume);
        void OnSetRotationAngle(RotationAngle rotationAngle);
        void OnSetResolution(Size resolution);
        void OnVideoControlCommand(VideoControlCommand videoControlCommand);

        void OnSetName(DeviceName deviceName);
        void OnAlive();
        void OnDisconnected();
    }
}
