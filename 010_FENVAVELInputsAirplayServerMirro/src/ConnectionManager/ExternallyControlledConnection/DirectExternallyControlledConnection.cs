/*
 * A connection that a caller drives from outside: each Do method raises its matching event with
 * the connection itself as sender, so subscribers hear the mirroring, audio, photo, slideshow,
 * video, name and liveness activity for this device. Every event starts out holding an empty
 * handler, so raising one with no subscribers does nothing instead of throwing. Disconnect only
 * raises DisconnectRequested, and the end of the connection is reported separately through
 * DoDisconnected. Name is the only property that changes after construction, through
 * DoNameUpdated.
 */
using System;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.ExternallyControlledConnection
{
    public class DirectExternallyControlledConnection : IExternallyControlledConnection
    {
        /// <summary>
        /// The no-op initializer lets Disconnect raise this event without a null check; without it,
        /// raising with no subscribers would throw NullReferenceException.
        /// </summary>
        public event Action<IConnection> DisconnectRequested = b => { };

        public event Action<IConnection> MirroringStarting = b => { };
        public event Action<IConnection, CodecData> MirroringCodec = (b, c) => { };
        public event Action<IConnection, MirrorData> MirroringData = (b, c) => { };
        public event Action<IConnection> MirroringBlackFrame = b => { };
        public event Action<IConnection> MirroringStopped = b => { };

        public event Action<IConnection, AudioStartData> AudioStart = (b, c) => { };
        public event Action<IConnection, AudioData> AudioData = (b, c) => { };
        public event Action<IConnection, Volume> VolumeUpdated = (b, c) => { };
        public event Action<IConnection> AudioStopped = b => { };

        public event Action<IConnection> PhotoStarting = b => { };
        public event Action<IConnection, PhotoData> PhotoShow = (b, c) => { };
        public event Action<IConnection> PhotoStopped = b => { };

        public event Action<IConnection> SlideshowStarting = b => { };
        public event Action<IConnection, PhotoData> SlideshowShow = (b, c) => { };
        public event Action<IConnection> SlideshowStopped = b => { };

        public event Action<IConnection, VideoStartData> VideoStart = (b, c) => { };
        /// <summary>
        /// For a Func event the invocation returns the result of the last handler in the list; the
        /// default handler is first, so any added subscriber's value wins, and with none
        /// DoVideoScrub returns (0.0, 0.0).
        /// </summary>
        public event Func<IConnection, VideoScrubData> VideoScrub = b => new VideoScrubData(0.0d, 0.0d);
        /// <summary>
        /// Same rule as VideoScrub: with no subscriber added, DoVideoQuery returns (0.0, 0.0,
        /// false).
        /// </summary>
        public event Func<IConnection, VideoQueryData> VideoQuery = b => new VideoQueryData(0.0d, 0.0d, false);
        public event Action<IConnection, VideoSeekData> VideoSeek = (b, c) => { };
        public event Action<IConnection, VideoRateData> VideoRate = (b, c) => { };
        public event Action<IConnection> VideoStop = b => { };

        public event Action<IConnection, DeviceName> NameUpdated = (b, c) => { };

        public event Action<IConnection> Alive = b => { };
        public event Action<IConnection> Disconnected = b => { };

        public DeviceId DeviceId { get; private set; }
        public DeviceName Name { get; private set; }
        public string DeviceModel { get; private set; }
        public string OSBuildVersion { get; private set; }
        public int ObjectId { get; private set; }

        public DirectExternallyControlledConnection(DeviceId deviceId, DeviceName name, string deviceModel, string OSBuildVersion, int objectId)
        {
            DeviceId = deviceId;
            Name = name;
            DeviceModel = deviceModel;
            // The parameter has the same name as the property, so this. is required; without it
            // the parameter would be assigned to itself and the property would stay null.
            this.OSBuildVersion = OSBuildVersion;
            ObjectId = objectId;
        }

        /// <summary>
        /// Only signals the request to whoever subscribed; no state on this object changes here.
        /// </summary>
        public void Disconnect()
        {
            DisconnectRequested(this);
        }

        public void DoMirroringStarting()
        {
            MirroringStarting(this);
        }

        public void DoMirroringCodec(CodecData codecData)
        {
            MirroringCodec(this, codecData);
        }

        public void DoMirroringData(MirrorData mirrorData)
        {
            MirroringData(this, mirrorData);
        }

        public void DoMirroringBlackFrame()
        {
            MirroringBlackFrame(this);
        }

        public void DoMirroringStopped()
        {
            MirroringStopped(this);
        }

        public void DoAudioStarting(AudioStartData audioStartData)
        {
            AudioStart(this, audioStartData);
        }

        public void DoAudioData(AudioData audioData)
        {
            AudioData(this, audioData);
        }

        public void DoVolumeUpdated(Volume volume)
        {
            VolumeUpdated(this, volume);
        }

        public void DoAudioStopped()
        {
            AudioStopped(this);
        }

        public void DoPhotoStarting()
        {
            PhotoStarting(this);
        }

        public void DoPhotoShow(PhotoData photoData)
        {
            PhotoShow(this, photoData);
        }

        public void DoPhotoStopped()
        {
            PhotoStopped(this);
        }

        public void DoSlideshowStarting()
        {
            SlideshowStarting(this);
        }

        public void DoSlideshowShow(PhotoData photoData)
        {
            SlideshowShow(this, photoData);
        }

        public void DoSlideshowStopped()
        {
            SlideshowStopped(this);
        }

        public void DoVideoStart(VideoStartData videoStartData)
        {
            VideoStart(this, videoStartData);
        }

        /// <summary>
        /// Returns whatever the last subscribed VideoScrub handler returns.
        /// </summary>
        public VideoScrubData DoVideoScrub()
        {
            return VideoScrub(this);
        }

        public VideoQueryData DoVideoQuery()
        {
            return VideoQuery(this);
        }

        public void DoVideoSeek(VideoSeekData videoSeekData)
        {
            VideoSeek(this, videoSeekData);
        }

        public void DoVideoRate(VideoRateData videoRate)
        {
            VideoRate(this, videoRate);
        }

        public void DoVideoStop()
        {
            VideoStop(this);
        }

        public void DoNameUpdated(DeviceName name)
        {
            // Name is set before raising, so a handler that reads the connection's Name already
            // sees the new value.
            Name = name;
            NameUpdated(this, name);
        }

        public void DoAlive()
        {
            Alive(this);
        }

        public void DoDisconnected()
        {
            Disconnected(this);
        }

        public override string ToString()
        {
            // For ObjectId 3 the text ends in "- ID 3"; Name and DeviceId appear through their own
            // ToString.
            return $"Connection {Name} ({DeviceId}) - ID {ObjectId}";
        }
    }
}
