/*
 * Picks and describes the media resource behind an encode or forwarding session. Create dispatches
 * on the runtime type of the source. An RtspStreamSource gets a forwarding resource, and anything
 * else gets an AVResource configured with the RTP options. IAVResource is the contract callers use
 * afterwards: stream geometry and bitrate, per-track transport and SDP data, multicast endpoints,
 * startup and shutdown, per-session playback and unicast receivers, input forwarding and frame
 * encoding.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Net;
using FENVAVEL.Inputs;
using Calrevel.IO.PCIe;
using ValreTro.Common;
using ValreTro.CppDiagnostics.LanviRia;
using ValreTro.Encode;
using ValreTro.Net;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using ValreTro.Roles.Encoder;
using ValreTro.Net.Sdp;
using ValreTro.SystemCore;

namespace ValreTro.Net
{
    public class AVResourceCreator
    {
        public static IAVResource Create(Source source,RtpOptions rtpOptions)
        {
            // The is test yields false for a null source, so a null source falls through to the
            // AVResource branch instead of failing here.
            if (source is RtspStreamSource)
            {
              // The forwarding resource is built without arguments, so rtpOptions has no effect
              // for RTSP stream sources.
              return  new AVNetworkForwardingResource( );
            }
            else
            {
                return new AVResource(rtpOptions);
            }
        }
    }

    public interface IAVResource
    {
        int HActive { get; }

        int VActive { get; }

        bool OverrideDefaultEncodeBitRate { get; }

        int EncodeBitRateKbs { get; }

        TransportProtocol VideoTransportProtocol { get; }

        TransportProtocol AudioTransportProtocol { get; }

        SetupTransport VideoSetupTransportProtocol { get; }

        SetupTransport AudioSetupTransportProtocol { get; }

        string VideoSpsPps { get; }

        string AudioSdp { get; }

        string VideoSdp { get; }

        MediaDescription AudioMediaDescription { get; }

        IPAddress VideoMulticastEndPointAddress { get; }

        int VideoMulticastEndPointPort { get; }

        IPAddress AudioMulticastEndPointAddress { get; }

        int AudioMulticastEndPointPort { get; }

        PerformanceCounter PerfCounter { get; }

        bool SendAudioData { get; set; }

        bool SendVideoData { get; set; }
        
        bool Startup(BeginTranscodeOperationEventArgs args, VallaraPCIInterface vallaraPCIInterface, EncoderFPSManager encoderFPSManager, VallaraCppTimerNET reachback33msTimer, RGBXToNV12ConverterPool rgbxToNV12ConverterPool,IntPtr compositorPointer, string webApplicationCommand, TraceQueue traceQueueCpp, PerformanceCounter encodingPerformanceCounter);

        void Shutdown();

        void StartApplication(string app);

        bool StartPlaybackForSession(string session, bool video, bool audio);

        void StopPlaybackForAllSessions();

        /// <summary>
        /// Video and audio receivers are registered per session, each with separate RTP and RTCP
        /// endpoints and a lower transport choice.
        /// </summary>
        void AddVideoUnicastReceiverForSession(string session, IPEndPoint ipRtpEndPoint, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport);

        void AddAudioUnicastReceiverForSession(string session, IPEndPoint ipRtpEndPoint, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport);

        void RemoveUnicastReceiverForSession(string session);

        void RemoveVideoUnicastReceiverForSession(string session);

        void RemoveAudioUnicastReceiverForSession(string session);

        void SendKey(KeyboardAction action);

        void SendMouse(CursorAction action);

        /// <summary>
        /// Takes the frame as a DMA buffer with a start offset and a byte count rather than as a
        /// managed array, alongside the pixel format and active dimensions.
        /// </summary>
        bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes, DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset);

    }
}
