using System;

namespace FENVAVEL.Inputs.Airplay
{
    public interface IConnection
    {
        DeviceName Name { get;}

        /// <summary>
        /// Raised when the sink receives signal that the source is starting up a mirror Session.
        /// This will be followed by <c>MirroringCodec</c>, after which mirrored data should flow.
        /// </summary>
        event System.Action<IConnection> MirroringStarting;

        /// <summary>
        /// Raised when the sink receives the codec and other information required to display
        /// the h.264 Byte stream. Should be followed by one or more MirrorData calls containing
        /// the raw bytes of the h.264 stream
        /// </summary>
        event Action<IConnection, CodecData> MirroringCodec;

        /// <summary>
        /// Raised when the sink receives h.264 raw data. Will be raised many times per second
        /// </summary>
        event System.Action<IConnection, MirrorData> MirroringData;

        /// <summary>
        /// Raised when the sink receives a black frame notification
        /// It is up to the sink to display this practically (eg. render black)
        /// </summary>
        event System.Action<IConnection> MirroringBlackFrame;

        /// <summary>
        /// Raised when the sink receives a notification that the source has stopped mirroring
        /// </summary>
        event System.Action<IConnection> MirroringStopped;

        /// <summary>
        /// Announces the audio format; AudioData events carry payloads for that format.
        /// </summary>
        event System.Action<IConnection, AudioStartData> AudioStart;
        event System.Action<IConnection, AudioData> AudioData;

        /// <summary>
        /// Volume is a float wrapper; its range is not enforced by the type.
        /// </summary>
        event System.Action<IConnection, Volume> VolumeUpdated;
        event System.Action<IConnection> AudioStopped;

        event System.Action<IConnection> PhotoStarting;
        /// <summary>
        /// Carries one image per event, between PhotoStarting and PhotoStopped.
        /// </summary>
        event System.Action<IConnection, PhotoData> PhotoShow;
        event System.Action<IConnection> PhotoStopped;

        event System.Action<IConnection> SlideshowStarting;
        /// <summary>
        /// Uses the same PhotoData payload as PhotoShow, bracketed by SlideshowStarting and
        /// SlideshowStopped.
        /// </summary>
        event System.Action<IConnection, PhotoData> SlideshowShow;
        event System.Action<IConnection> SlideshowStopped;

        event System.Action<IConnection, VideoStartData> VideoStart;
        /// <summary>
        /// A Func event expects a handler to return the current position and duration; with several
        /// handlers only the last return value reaches the caller, and with none the raise throws
        /// on a null delegate.
        /// </summary>
        event System.Func<IConnection, VideoScrubData> VideoScrub;
        /// <summary>
        /// Same single-result rule as VideoScrub; the reply also carries the paused state.
        /// </summary>
        event System.Func<IConnection, VideoQueryData> VideoQuery;
        event System.Action<IConnection, VideoSeekData> VideoSeek;
        event System.Action<IConnection, VideoRateData> VideoRate;
        event System.Action<IConnection> VideoStop;

        /// <summary>
        /// Raised when the sender changes its device name during an open connection.
        /// </summary>
        event System.Action<IConnection,DeviceName> NameUpdated;
        event System.Action<IConnection> Alive;
        event System.Action<IConnection> Disconnected;

        /// <summary>
        /// Asks the receiver to drop this sender; Disconnected is the event for the closing itself.
        /// </summary>
        void Disconnect();
    }
}
