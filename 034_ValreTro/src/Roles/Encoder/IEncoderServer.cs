#region using
using System;
using System.Net;
using FENVAVEL.Inputs;
using ValreTro.CppDiagnostics.LanviRia;
using ValreTro.Encode;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using SdpTransportProtocol = ValreTro.Net.Sdp.TransportProtocol;
using RtspTransportProtocol = ValreTro.Net.Rtsp.SetupTransport;

#endregion

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// The interface is internal, so only this library can use the encoder-specific calls on top of
    /// IServer.
    /// </summary>
    interface IEncoderServer : IServer
    {
        /// <summary>
        /// Sets the video offset in seconds.
        /// </summary>
        /// <param name="offsetInSeconds">The offset in seconds.</param>
        void SetVideoOffsetInSeconds(double offsetInSeconds);

        /// <summary>
        /// EncodeData reports only success, while EncodeData2 also returns the encoded bytes and
        /// their timestamp.
        /// </summary>
        bool EncodeData(IntPtr uncompressedImageDataPointer, int length, UbiPixelFormat eImagePixelDepthType);
        EncodeData2Result EncodeData2(IntPtr uncompressedImageDataPointer, int length,UbiPixelFormat imageType);

        /// <summary>
        /// The parameters follow the WAVEFORMATEX field names, and the data holds raw samples in
        /// that format.
        /// </summary>
        bool EncodeReachbackAudioData(ushort wFormatTag, ushort nChannels, uint nSamplesPerSec, ushort wBitsPersample, byte[] data);

        /// <summary>
        /// Adds the video unicast source.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="ipEndpoint">The ip endpoint.</param>
        /// <returns></returns>
        bool AddVideoUnicastSource(string session, IPEndPoint ipEndpoint);

        /// <summary>
        /// Adds the audio unicast source.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="ipEndpoint">The ip endpoint.</param>
        /// <returns></returns>
        bool AddAudioUnicastSource(string session, IPEndPoint ipEndpoint);

        /// <summary>
        /// Plays the unicast source.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        bool PlayUnicastSource(string session);

        /// <summary>
        /// Removes the unicast source.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        bool RemoveUnicastSource(string session);


    }

    /// <summary>
    /// This is the common contract for a media server, with the transport, SDP, startup and sending
    /// control shared by audio and video.
    /// </summary>
    public interface IServer
    {
        /// <summary>
        /// Provides access to the RtpPacket.mediaFormatParameters
        /// for a media format.
        /// This is media format dependent and cannot be known in
        /// advance by the infrastructure library.
        /// This is setup when the server is registered by it's
        /// producing resource.
        /// </summary>
        RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters
        {
            // This must be assigned by the producing resource before any packets are built.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IServer"/> is input device available.
        /// </summary>
        /// <value><c>true</c> if input device available; otherwise, <c>false</c>.</value>
        bool InputDeviceAvailable { get; set; }

        /// <summary>
        /// Gets the video transport protocol.
        /// </summary>
        SdpTransportProtocol VideoTransportProtocol { get; }

        /// <summary>
        /// Gets the audio transport protocol.
        /// </summary>
        SdpTransportProtocol AudioTransportProtocol { get; }

        /// <summary>
        /// Gets the video transport protocol.
        /// </summary>
        RtspTransportProtocol VideoSetupTransportProtocol { get; }

        /// <summary>
        /// Gets the audio transport protocol.
        /// </summary>
        RtspTransportProtocol AudioSetupTransportProtocol { get; }

        /// <summary>
        /// Gets the audio SDP.
        /// </summary>
        string AudioSdp { get; }

        /// <summary>
        /// Gets the video SDP.
        /// </summary>
        string VideoSdp { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is video encoding.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is video encoding; otherwise, <c>false</c>.
        /// </value>
        bool IsVideoEncoding { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is audio encoding.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is audio encoding; otherwise, <c>false</c>.
        /// </value>
        bool IsAudioEncoding { get; }

        /// <summary>
        /// Gets the encoding settings.
        /// </summary>
        RtpEncodingSettings RtpEncodeSettings { get; }

        /// <summary>
        /// Gets the video SPS PPS
        /// </summary>
        string VideoSpsPps { get; }

        /// <summary>
        /// Startups the specified audio input device.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="audioInputDeviceName">Name of the audio input device.</param>
        /// <param name="traceQueueCpp"> The handle to the C++ tracing queue for use by C++ components </param>
        /// <returns>Success or Failure of Startup</returns>
        bool Startup(RtpEncodingSettings settings, AudioInputDeviceName audioInputDeviceName, TraceQueue traceQueueCpp);

        /// <summary>
        /// Shuts down media.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Starts the sending media.
        /// </summary>
        /// <param name="audioOn">if set to <c>true</c> [audio on].</param>
        /// <param name="videoOn">if set to <c>true</c> [video on].</param>
        /// <returns>
        /// Returns a bool of sending of media succeeds or not.
        /// </returns>
        bool StartSendingMedia(bool audioOn, bool videoOn);

        /// <summary>
        /// Stops the sending media.
        /// </summary>
        void StopSendingMedia();
    }
}
