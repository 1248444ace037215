using ValreTro.Net;
using ValreTro.Net.Sdp;
using System.Net;
using System;
using ValreTro.Net.Rtsp;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;


namespace ValreTro.Roles.Encoder.Sources
{
    /// <summary>
    /// The numeric values are explicit, so they must not change if they are stored or sent.
    /// </summary>
    public enum TrackType
    {
        Unknown=0,
        Video=1,
        Audio=2
    }

    public enum ControlProtocol
    {
        UNKNOWN = 0,
        RTSP = 1,
        SIP = 2
    }
    
    /// <summary>
    /// The contract covers a media source received over the network by RTSP or SIP, which raises
    /// events as RTP and RTCP packets arrive.
    /// </summary>
    public interface INetworkSource
    {
        /// <summary>
        /// Event that alerts that Rtp Data has been received.
        /// </summary>
        event EventHandler<DataReceivedEventArgs> RtpDataReceivedEvent;

        /// <summary>
        /// Event that alerts that Rtcp Data has been received.
        /// </summary>
        event EventHandler<DataReceivedEventArgs> RtcpDataReceivedEvent;

        /// <summary>
        /// Gets the the source end point.
        /// </summary>
        IPEndPoint SourceEndPoint { get; }

        /// <summary>
        /// Gets the source url.
        /// </summary>
        string SourceUrl { get;}

        /// <summary>
        /// Gets the source user id.
        /// </summary>
        string SourceUserId { get;}

        /// <summary>
        /// Gets the source password.
        /// </summary>
        string SourcePassword { get;}

        /// <summary>
        /// Startup the network source.
        /// </summary>
        bool Startup();

        /// <summary>
        /// Shuts down the network source.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Gets the control protocol used by the source.
        /// </summary>
        ControlProtocol SourceControlProtocol { get; }

        /// <summary>
        /// Gets the source track type.
        /// </summary>
        TrackType SourceTrackType { get; }
        
        /// <summary>
        /// Gets the source video sps pps.
        /// </summary>
        string SourceVideoSpsPps { get; }

        /// <summary>
        /// Gets the source media description.
        /// </summary>
        MediaDescription SourceMediaDescription { get; }

        /// <summary>
        /// Starts the playback.
        /// </summary>
        bool StartPlayback();

        /// <summary>
        /// Gets the transport protocol.  Transport Protocol indicates whether the underlying media stream will use TCP or UDP
        /// for transport of the data.
        /// </summary>
        Net.Sdp.TransportProtocol TransportProtocol { get; }

        /// <summary>
        /// Gets the setup transport.
        /// The Setup Transport indicates the Lower Transport layer protocol (usually used in RTSP requests to setup the transport
        /// of the media stream.
        /// </summary>
        SetupTransport SetupTransport { get; }

    }
}
