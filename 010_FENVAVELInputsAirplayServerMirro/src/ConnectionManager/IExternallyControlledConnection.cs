/*
 * Contract for a connection whose events are fired by its owner: each Do method pushes one kind of
 * device activity into the connection, and DisconnectRequested reports that a disconnect was asked
 * for. DeviceId and ObjectId identify the device and this particular connection object.
 */
using System;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager
{
    public interface IExternallyControlledConnection : IConnection
    {
        event Action<IConnection> DisconnectRequested;

        DeviceId DeviceId { get; }
        int ObjectId { get; }

        void DoMirroringStarting();
        void DoMirroringCodec(CodecData codecData);
        void DoMirroringData(MirrorData mirrorData);
        void DoMirroringBlackFrame();
        void DoMirroringStopped();

        void DoAudioStarting(AudioStartData audioStartData);
        void DoAudioData(AudioData audioData);
        void DoVolumeUpdated(Volume volume);
        void DoAudioStopped();

        void DoPhotoStarting();
        void DoPhotoShow(PhotoData photoData);
        void DoPhotoStopped();

        void DoSlideshowStarting();
        void DoSlideshowShow(PhotoData photoData);
        void DoSlideshowStopped();

        void DoVideoStart(VideoStartData videoStartData);
        /// <summary>
        /// DoVideoScrub and DoVideoQuery are the only Do methods that return a value, answering the
        /// caller's query from the connection's subscribers.
        /// </summary>
        VideoScrubData DoVideoScrub();
        VideoQueryData DoVideoQuery();
        void DoVideoSeek(VideoSeekData videoSeekData);
        void DoVideoRate(VideoRateData videoRate);
        void DoVideoStop();

        void DoNameUpdated(DeviceName name);

        void DoAlive();
        void DoDisconnected();
    }
}
