/*
 * Builds, starts and tears down one audio/video pipeline for a single input channel, then streams
 * its output as RTP/RTCP to multicast and per-session unicast receivers. Startup first calls
 * Shutdown, then Create builds every stage into locals, and SetAVResource stores them in fields
 * and wires their events. Video flows from the source's encode event (or from the compositor path)
 * through the encoder server and the H.264 packetizer to the video streamer; encoded audio flows
 * through the audio packetizer to the audio streamer. RTCP receiver reports from the latest video
 * unicast client drive an optional loop that raises or lowers the encode bitrate. Every handler
 * checks its stage for null, so events arriving after Shutdown has cleared the fields are dropped.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Linq;

using FENVAVEL.Inputs;
using FENVAVEL.Logging;

using Calrevel.IO.PCIe;
using Calrevel.IO.Packets.Ubi;
using Calrevel.Net.Simplex;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;
using ValreTro.SystemCore;
using ValreTro.Common;
using CppTraceQueue = ValreTro.CppDiagnostics.LanviRia.TraceQueue;
using ValreTro.Encode;
using ValreTro.Net.Encode;
using ValreTro.Net.SRtp;
using ValreTro.Net.SRtcp;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Sdp;
using ValreTro.Net.Rtsp;
using ValreTro.Net.Rtp;
using ValreTro.Roles.Encoder;
using ValreTro.Roles.Encoder.Source;
using ValreTro.Roles.Encoder.EventArguments;


namespace ValreTro.Net
{ 
    /// <summary>
    /// Holds one pipeline at a time; calling Startup again replaces the whole pipeline, because it
    /// shuts the current one down before building the next.
    /// </summary>
    public class AVResource : IAVResource
    {
        /// <summary>
        /// Input source ID stored by SetAVResource; Shutdown resets it to -1.
        /// </summary>
        int ID;
        /// <summary>
        /// Settings from the last successful Create; the multicast endpoint properties read their
        /// addresses and ports from here, and Shutdown leaves this field as it is.
        /// </summary>
        RtpEncodingSettings rtpEncodingSettings;
        CppTraceQueue traceQueueCpp;
        UbiPCIInterface ubiPCIInterface;

        /// <summary>
        /// The pipeline stages below are null until SetAVResource assigns them, and Shutdown sets
        /// each one back to null after shutting it down.
        /// </summary>
        ISource source;
        EncodedAudioSource encodedAudioSource;
        EncoderServer videoEncoderServer;
        H264RtpPacketizer h264RtpPacketizer;
        AudioRtpPacketizer audioRtpPacketizer;
        AVStreamer avVideoStreamer;
        AVStreamer avAudioStreamer;
        /// <summary>
        /// Incremented once per encoded video frame, but only when a counter was supplied and it is
        /// writable.
        /// </summary>
        PerformanceCounter encodingPerformanceCounter;

        /// <summary>
        /// Passed unchanged to both the H.264 and the audio packetizer.
        /// </summary>
        RtpOptions _rtpOptions;

        /// <summary>
        /// Listens for RTCP from the most recently added video unicast client; only one exists at a
        /// time, and it is replaced on each add.
        /// </summary>
        protected RtcpClient rtcpReceiver = null;

        /// <summary>
        /// Set to the default factory in the constructor; its TCP or UDP member is chosen per
        /// client transport.
        /// </summary>
        private Calrevel.Net.Simplex.IProtocolCommunicationFactory ProtocolCommunicationFactory { get; set; }
        /// <summary>
        /// Pixel format handed to both source kinds and to the encoder server built in Create.
        /// </summary>
        const UbiPixelFormat uvioImageFormat = UbiPixelFormat.BGRX_32bpp_Linear;

        /// <summary>
        /// Copied from the video source settings in CreateSource and exposed read-only.
        /// </summary>
        bool overrideDefaultEncodeBitRate;
        /// <summary>
        /// Current encode bitrate in kbps, seeded from the source settings; after that it changes
        /// only through setEncodeBitrate, which clamps it.
        /// </summary>
        int encodeBitRateKbs;
        /// <summary>
        /// Clamp bounds for every bitrate change; adaptive control will not reduce at or below the
        /// minimum, nor probe at or above the maximum.
        /// </summary>
        const int minEncodeKbps = 1024;
        const int maxEncodeKbps = 4096;

        /// <summary>
        /// Enables the RTCP-driven bitrate loop; Startup sets it from the settings, and
        /// setAdaptiveRateControl can change it later.
        /// </summary>
        bool adaptiveBitrateControl = false;

        /// <summary>
        /// Shared by all instances; only the bitrate logic writes to it.
        /// </summary>
        static readonly TraceQueue Log = new TraceQueue("Visa.Ubi.Net.AVResource");

        /// <summary>
        /// These stopwatches start unstarted and read 0 ms until
        /// AddActualVideoRtcpUnicastReceiverForSession restarts them, so no reduction (needs more
        /// than 3000 ms) and no probe (needs more than 5000 ms) can happen before a video unicast
        /// client is added.
        /// </summary>
        Stopwatch timeOfLastBitrateReduction = new Stopwatch();
        Stopwatch timeOfLastBitrateIncrease = new Stopwatch();

        /// <summary>
        /// True while the last change was a 5% probe that no loss report has yet disproved;
        /// preProbeBitrate holds the rate to fall back to.
        /// </summary>
        bool probingBitrateIncrease = false;
        /// <summary>
        /// Overwritten on each new probe. A later loss therefore undoes only the latest step: 2048
        /// to 2150 to 2257, then loss, returns to 2150.
        /// </summary>
        int preProbeBitrate = 0;

        /// <summary>
        /// Restarted on each receiver report that reaches adjustBasedOnPacketLoss.
        /// </summary>
        Stopwatch rtcpReceiveTimer = new Stopwatch();

        #region IAVResource Members

        /// <summary>
        /// Setup the configured IP address for video output.
        /// </summary>
        /// <param name="e">encode transcode event data</param>
        /// <param name="rgbxToNV12ConverterPool">rgbx to nv12 converter pool</param>
        /// <returns>true if successful, otherwise false</returns>
        private bool Create(BeginTranscodeOperationEventArgs e, UbiPCIInterface ubiPCIInterface, EncoderFPSManager encoderFPSManager, 
            UbiCppTimerNET reacback33msTimer, RGBXToNV12ConverterPool rgbxToNV12ConverterPool, string webApplicationCommand,
            CppTraceQueue traceQueueCpp, PerformanceCounter encodingPerformanceCounter)
        {
            // The three required arguments are checked first; on any early false return, none of
            // the locals built below reach the fields, so the instance stays as Startup's
            // preceding Shutdown left it.
            if (e == null)
            {
                TraceQueue.TraceOld(null, TracingLevel.FATAL, "e cannot be null");
                return false;
            }
            if (encoderFPSManager == null)
            {
                TraceQueue.TraceOld(null, TracingLevel.FATAL,"encoderFPSManager cannot be null");
                return false;
            }
            if (reacback33msTimer == null)
            {
                TraceQueue.TraceOld(null, TracingLevel.FATAL,"reachback33msTimer cannot be null");
                return false;
            }

            // Each stage is built into a local that shadows the field of the same name;
            // SetAVResource copies them to the fields only when every required stage was created.
            ISource source = null;
            ///////////////////////////////// Source /////////////////////////////////
            SourceWithRequirements sourceDescription = CreateSource(e, ubiPCIInterface, encoderFPSManager, reacback33msTimer, rgbxToNV12ConverterPool, webApplicationCommand);
            // Any input that is not a video source yields a description with a null source, so
            // Create fails at the next check.
            if (sourceDescription == null)
            {
                TraceQueue.TraceOld(null, TracingLevel.FATAL,"Unable to create new source using {0}", e);
                return false;
            }

            source = sourceDescription.source;
            if (source == null)
            {
                TraceQueue.TraceOld(null, TracingLevel.FATAL,"Unable to create new source using {0}", e);
                return false;
            }

            ///////////////////////////////// EncodedAudioSource /////////////////////////////////
            EncodedAudioSource encodedAudioSource = null;
            // An audio encoder is built only for channels that have an audio device; CreateSource
            // assigns one only to channel ID 0, so other channels stream video only.
            if (sourceDescription.audioInputDeviceName != AudioInputDeviceName.UnknownAudioDevice)
            {
                encodedAudioSource = CreateEncodedAudioSource(e, sourceDescription.audioInputDeviceName, traceQueueCpp);
            } 
            

            ///////////////////////////////// VideoEncoderServer /////////////////////////////////
            EncoderServer videoEncoderServer = null;
            // The flags in the description decide which stages exist; a stage whose flag is false
            // stays null, and its Startup step, handlers and streamer are skipped.
            if (sourceDescription.hasEncoder)
            {
                videoEncoderServer = CreateEncoderServer(sourceDescription.uvioImageFormat);
                if (videoEncoderServer == null)
                {
                    TraceQueue.TraceOld(null, TracingLevel.FATAL,"Unable to create new encoder server using {0}", e);
                    return false;
                }
            } 

            ///////////////////////////////// H264RtpPacketizer /////////////////////////////////
            SRtpPacketizer srtpPacketizer = null;
            // Video and audio each get their own SRTP and SRTCP packetizers, with separate context
            // instances, although both are derived from the same settings and master key.
            SRtcpPacketizer srtcpPacketizer = null;
            CreateSrtpCryptoContexts(e, ref srtpPacketizer, ref srtcpPacketizer);

            H264RtpPacketizer h264RtpPacketizer = null;
            AVStreamer avVideoStreamer = null;
            if (sourceDescription.hasH264RtpPacketizer)
            {
                h264RtpPacketizer = CreateH264RtpPacketizer(srtpPacketizer, srtcpPacketizer);
                if (h264RtpPacketizer == null)
                {
                    TraceQueue.TraceOld(null, TracingLevel.FATAL,"Unable to create new h.264 rtp packetizer server using {0}", e);
                    return false;
                }

                // The streamer is created even when the settings carry no video multicast
                // endpoint; the endpoint is passed through as given.
                avVideoStreamer = CreateAVStreamer(e.Settings.VideoMulticastEndPoint);
            }
            
            ///////////////////////////////// AudioRtpPacketizer /////////////////////////////////
            SRtpPacketizer srtpAudioPacketizer = null;
            SRtcpPacketizer srtcpAudioPacketizer = null;
            // Second call for audio, so the audio packetizer does not share crypto context objects
            // with the video packetizer.
            CreateSrtpCryptoContexts(e, ref srtpAudioPacketizer, ref srtcpAudioPacketizer);

            AudioRtpPacketizer audioRtpPacketizer = null;
            AVStreamer avAudioStreamer = null;
            if (sourceDescription.hasAudioRtpPacketizer)
            {
                audioRtpPacketizer = CreateAudioRtpPacketizer(e, srtpAudioPacketizer, srtcpAudioPacketizer);
                if (audioRtpPacketizer == null)
                {
                    TraceQueue.TraceOld(null, TracingLevel.FATAL,"Unable to create new audio rtp packetizer server using {0}", e);
                    return false;
                }

                // Audio streamer targets the audio multicast endpoint, mirroring the video case
                // above.
                avAudioStreamer = CreateAVStreamer(e.Settings.AudioMulticastEndPoint);
            }

            // The source's input ID becomes the instance ID used in logs and failure status
            // events.
            SetAVResource(e.InputSource.ID, e.Settings, traceQueueCpp, ubiPCIInterface, source, videoEncoderServer, encodedAudioSource,
                h264RtpPacketizer, audioRtpPacketizer, avVideoStreamer, avAudioStreamer, encodingPerformanceCounter);

            return true;
        }

        /// <summary>
        /// Dispatches on the runtime type of the input source; only video sources get a real source
        /// object.
        /// </summary>
        private SourceWithRequirements CreateSource(BeginTranscodeOperationEventArgs e, UbiPCIInterface ubiPCIInterface, 
            EncoderFPSManager encoderFPSManager, UbiCppTimerNET reachback33msTimer, RGBXToNV12ConverterPool rgbxToNV12ConverterPool, string webApplicationCommand)
        {
            // The fallback branch sets every stage flag but leaves the source null and the audio
            // device at its default value.
            return  e.InputSource is ValreTro.Common.UbiVideoSource ? CreateSource(e, ubiPCIInterface, encoderFPSManager, reachback33msTimer,
                                                                rgbxToNV12ConverterPool, webApplicationCommand,
                                                                e.InputSource as ValreTro.Common.UbiVideoSource) :
                                                   new SourceWithRequirements
                                                       {
                                                           source = null,
                                                           hasEncoder = true,
                                                           hasH264RtpPacketizer = true,
                                                           hasAudioRtpPacketizer = true
                                                       };
        }

        /// <summary>
        /// Builds the frame source for a video input and records what the rest of the pipeline
        /// needs around it.
        /// </summary>
        private SourceWithRequirements CreateSource(BeginTranscodeOperationEventArgs e, 
            UbiPCIInterface ubiPciInterface, EncoderFPSManager encoderFPSManager, UbiCppTimerNET reachback33msTimer,
            RGBXToNV12ConverterPool rgbxToNV12ConverterPool, string webApplicationCommand, UbiVideoSource s)
        {
            AudioInputDeviceName? audioDevice = AudioInputDeviceName.UnknownAudioDevice;
            // Only channel ID 0 is paired with the USB audio device; for example, ID 1 keeps
            // UnknownAudioDevice, and Create then skips the audio encoder.
            if (s.ID == 0)
            {
                audioDevice = AudioInputDeviceName.USB;
            }
            TraceQueue.TraceOld(string.Format("Channel Index {0}  Audio {1}", s.ID, audioDevice));

            // These side effects seed the bitrate state before any stage exists, so
            // EncodeBitRateKbs reflects the configured rate even if Create later fails.
            overrideDefaultEncodeBitRate = s.OverrideDefaultEncodeBitRate;
            encodeBitRateKbs = s.EncodeBitRateKbs;

            ISource source = null;
            // A converter pool selects the NV12 path, which also uses the PCIe interface; with no
            // pool, frames are handed to the encoder directly.
            if (rgbxToNV12ConverterPool != null)
            {
                source = new NV12Source(s.ID, e.InputSource.ID, uvioImageFormat, ubiPciInterface, rgbxToNV12ConverterPool);
            }
            else
            {
                source = new DirectEncodeSource(s.ID, e.InputSource.ID, uvioImageFormat);
            }
            // Both source kinds require the encoder, the H.264 packetizer and the audio
            // packetizer.
            return new SourceWithRequirements
                {
                    source = source,
                    hasEncoder = true,
                    hasH264RtpPacketizer = true, 
                    hasAudioRtpPacketizer = true,
                    audioInputDeviceName = audioDevice.Value, 
                    uvioImageFormat = uvioImageFormat
                };
        }

        /// <summary>
        /// Stores the pointer so it survives until the encoder exists; Startup calls this again
        /// just before starting the encoder server.
        /// </summary>
        public void setCompositor(IntPtr compositorPointer)
        {
            this.compositorPointer = compositorPointer;

            // Before Create has run, or after Shutdown, there is no encoder, so only the stored
            // pointer is updated.
            if (videoEncoderServer != null)
            {
                videoEncoderServer.setCompositor(compositorPointer);
            } 
        }

        private EncoderServer CreateEncoderServer(UbiPixelFormat uvioImageFormat)
        {
            // Transmit statistic reporting is switched on for every encoder server created here.
            return new EncoderServer(uvioImageFormat){ IsTransmitStatisticReportingEnabled = true};
        }

        private EncodedAudioSource CreateEncodedAudioSource(BeginTranscodeOperationEventArgs e, AudioInputDeviceName audioDeviceInputName, CppTraceQueue traceQueueCpp)
        {
            return new EncodedAudioSource(e, audioDeviceInputName, traceQueueCpp);
        }

        /// <summary>
        /// Produces SRTP and SRTCP packetizers whose contexts default to null contexts; real
        /// contexts are used only when the settings are SRTP settings with the matching policy bits
        /// set.
        /// </summary>
        private void CreateSrtpCryptoContexts(BeginTranscodeOperationEventArgs e, ref SRtpPacketizer srtpPacketizer, ref SRtcpPacketizer srtcpPacketizer )
        {
            ValreTro.Net.CryptoContext.CryptoPolicy cryptoPolicy = new CryptoPolicy();
            // Null contexts are the result for plain RTP settings, and also for SRTP settings with
            // every flag false.
            ValreTro.Net.CryptoContext.IContext srtpCryptoContext = new NullContext();
            ValreTro.Net.CryptoContext.IContext srtcpCryptoContext = new NullContext();

            // The as-cast yields null for plain RTP settings, which skips the whole policy block.
            SrtpEncodingSettings srtpEncodingSettings = e.Settings as SrtpEncodingSettings;
            if (srtpEncodingSettings != null)
            {
                if (srtpEncodingSettings.Authenticate)
                    cryptoPolicy.SetAuthenticate();

                if (srtpEncodingSettings.SrtpCrypt)
                    cryptoPolicy.SetSRTPCrypt();

                if (srtpEncodingSettings.SrtcpCrypt)
                    cryptoPolicy.SetSRTCPCrypt();



                // Authentication alone is enough to give both directions a keyed context. Example:
                // SrtpCrypt only gives a keyed SRTP context while SRTCP keeps its null context;
                // Authenticate only gives keyed contexts to both.
                if (cryptoPolicy.HasAuthenticate() || cryptoPolicy.HasSRTPCrypt())
                {
                    srtpCryptoContext = new Arc4Context(srtpEncodingSettings.MasterKey);
                }

                // Each direction gets its own context instance built from the same master key.
                if (cryptoPolicy.HasAuthenticate() || cryptoPolicy.HasSRTCPCrypt())
                {
                    srtcpCryptoContext = new Arc4Context(srtpEncodingSettings.MasterKey);
                }
            }

            // The policy object is shared by both packetizers, so both see the same flags.
            srtpPacketizer = new SRtpPacketizer(srtpCryptoContext, cryptoPolicy);
            srtcpPacketizer = new SRtcpPacketizer(srtcpCryptoContext, cryptoPolicy);
        }

        private H264RtpPacketizer CreateH264RtpPacketizer(SRtpPacketizer srtpPacketizer, SRtcpPacketizer srtcpPacketizer)
        {
            return new H264RtpPacketizer(_rtpOptions, srtpPacketizer, srtcpPacketizer);
        }

        private AudioRtpPacketizer CreateAudioRtpPacketizer(BeginTranscodeOperationEventArgs e, SRtpPacketizer srtpPacketizer, SRtcpPacketizer srtcpPacketizer)
        {
            // Port 5000 is used whenever no audio multicast endpoint is configured; otherwise that
            // endpoint's port is used.
            int port = 5000; // Default Port
            if (e.Settings.AudioMulticastEndPoint != null)
                port = e.Settings.AudioMulticastEndPoint.Port;

            RtpPacketMediaFormatParameters mediaFormatparmeters = new RtpPacketMediaFormatParametersAACHbrAudio(port);

            // AAC is the default media format; only Mpeg2Layer3 and G711MuLaw replace it, and any
            // other format value keeps AAC.
            if (e.Settings.AudioFormat == AudioEncodingFormat.Mpeg2Layer3)
                mediaFormatparmeters = new RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio(port);
            else if (e.Settings.AudioFormat == AudioEncodingFormat.G711MuLaw)
                mediaFormatparmeters = new RtpPacketMediaFormatParametersPCMULawAudio(port);

            // Shares the same RTP options as the video packetizer.
            return new AudioRtpPacketizer(_rtpOptions, mediaFormatparmeters, srtpPacketizer, srtcpPacketizer);
        }

        private AVStreamer CreateAVStreamer(IPEndPoint ipEndPoint)
        {
            return new AVStreamer(ipEndPoint);
        }

        protected IntPtr compositorPointer = IntPtr.Zero;

        /// <summary>
        /// Builds no pipeline; Startup must be called before any frame, session or SDP member is
        /// used.
        /// </summary>
        public AVResource(RtpOptions rtpOptions)
        {
            _rtpOptions = rtpOptions;
            ProtocolCommunicationFactory = new DefaultProtocolCommunicationFactory();
        }

        /// <summary>
        /// Copies the stages into fields and subscribes this instance to their events. It runs only
        /// after every required stage was created, so fields are either all from one Create or
        /// still cleared.
        /// </summary>
        void SetAVResource(int ID, RtpEncodingSettings rtpEncodingSettings, CppTraceQueue traceQueueCpp, UbiPCIInterface ubiPCIInterface,
            ISource source, EncoderServer videoEncoderServer, EncodedAudioSource encodedAudioSource, 
            H264RtpPacketizer h264RtpPacketizer, AudioRtpPacketizer audioRtpPacketizer, AVStreamer avVideoStreamer, AVStreamer avAudioStreamer, PerformanceCounter encodingPerformanceCounter)
        {
            this.ID = ID;
            this.rtpEncodingSettings = rtpEncodingSettings;
            this.traceQueueCpp = traceQueueCpp;
            this.ubiPCIInterface = ubiPCIInterface;

            this.source = source;
            this.encodedAudioSource = encodedAudioSource;
            this.videoEncoderServer = videoEncoderServer;
            this.h264RtpPacketizer = h264RtpPacketizer;
            this.audioRtpPacketizer = audioRtpPacketizer;
            this.avVideoStreamer = avVideoStreamer;
            this.avAudioStreamer = avAudioStreamer;
            this.encodingPerformanceCounter = encodingPerformanceCounter;

            // Hookup compress image generated event
            if (this.source != null)
            {
                // Source status events are relayed through OnEncodeOperationStatus, so subscribers
                // of this class receive them with the source as sender.
                this.source.VideoOffsetInSecondsEvent += VideoOffsetInSecondsEventHandler;
                this.source.EncodeDataEvent += EncodeDataEventHandler;
                this.source.ResolutionChangeEvent += ResolutionChangeEventHandler;
                this.source.EncodeOperationStatusEvent += OnEncodeOperationStatus;  
            }

            if (this.encodedAudioSource != null)
            {
                // Encoded audio goes straight to the audio packetizer through
                // OnAudioEncodedEventHandler.
                this.encodedAudioSource.audioEncodedEventHandler += OnAudioEncodedEventHandler;
            }

            if (this.h264RtpPacketizer != null)
            {
                // Packets created by each packetizer are routed to the streamer of the same
                // medium.
                this.h264RtpPacketizer.RtpPacketCreatedEvent += VideoRtpPacketCreatedEventHandler;
                this.h264RtpPacketizer.RtcpPacketCreatedEvent += VideoRtcpPacketCreatedEventHandler;
            }

            if (this.audioRtpPacketizer != null)
            {
                this.audioRtpPacketizer.RtpPacketCreatedEvent += AudioRtpPacketCreatedEventHandler;
                this.audioRtpPacketizer.RtcpPacketCreatedEvent += AudioRtcpPacketCreatedEventHandler;
            }
        }

        /// <summary>
        /// Drops null or empty buffers, and drops all audio while SendAudioData is false or no
        /// audio packetizer exists.
        /// </summary>
        void OnAudioEncodedEventHandler(object sender, byte[] encodedAudioBytes, CalcNTPTimeStamp.UbiTimeSpan ts)
        {
            if (audioRtpPacketizer != null && encodedAudioBytes != null && encodedAudioBytes.Length > 0 && SendAudioData)
            {
                audioRtpPacketizer.PacketizeData( encodedAudioBytes, ts );
            }
            
        }

        /// <summary>
        /// Startup specified resource.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ubiPCIInterface"></param>
        /// <param name="encoderFPSManager"></param>
        /// <param name="reachback33msTimer"></param>
        /// <param name="rgbxToNV12ConverterPool">Converter pool. May be null if we are to not use it.</param>
        /// <param name="compositorPointer"></param>
        /// <returns>true if successful, otherwise false</returns>
        public bool Startup(BeginTranscodeOperationEventArgs args, 
            UbiPCIInterface ubiPCIInterface, EncoderFPSManager encoderFPSManager,
            UbiCppTimerNET reachback33msTimer, RGBXToNV12ConverterPool rgbxToNV12ConverterPool, 
            IntPtr compositorPointer, string webApplicationCommand, CppTraceQueue traceQueueCpp, PerformanceCounter encodingPerformanceCounter)
        {
            // Clears any previous pipeline first, which resets ID to -1 and nulls every stage
            // before Create fills them again.
            Shutdown();

            TraceQueue.TraceOld(this, TracingLevel.DIAG, "AVResource starting for ID {0}...", ID);

            // A false result here skips every component Startup below, and the failure branch then
            // runs.
            bool startupResult = Create(args, ubiPCIInterface, encoderFPSManager,
                reachback33msTimer, rgbxToNV12ConverterPool, webApplicationCommand, traceQueueCpp, encodingPerformanceCounter);

            // Both send flags are set to true whatever the result of Create, and they stay true
            // until a caller changes them.
            SendAudioData = true;
            SendVideoData = true;


            // Taken from the settings on every startup, overriding any earlier
            // setAdaptiveRateControl call.
            adaptiveBitrateControl = args.Settings.AutoBitrateAdjust;

            // Components start in turn, and each runs only if every earlier one succeeded; an
            // exception becomes a logged false. Streamers and packetizers start before the encoder
            // and the source, so the sinks are running before anything feeds them.
            if (startupResult && avAudioStreamer != null)
            {
                try
                {
                    startupResult = avAudioStreamer.Startup();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }

            if (startupResult && avVideoStreamer != null)
            {
                try
                {
                    startupResult = avVideoStreamer.Startup();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }

            if (startupResult && h264RtpPacketizer != null)
            {
                try
                {
                    h264RtpPacketizer.StartUp();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }

            if (startupResult && audioRtpPacketizer != null)
            {
                try
                {
                    audioRtpPacketizer.StartUp();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }

            if (startupResult && encodedAudioSource != null)
            {
                try
                {
                    startupResult = encodedAudioSource.Startup();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }

            // The compositor pointer reaches the encoder before the encoder starts.
            if (startupResult && videoEncoderServer != null)
            {
                try
                {
                    // Startup passes UnknownAudioDevice to the encoder server even when this
                    // channel has an audio encoder, which is started separately above.
                    setCompositor(compositorPointer);
                    startupResult = videoEncoderServer.Startup(rtpEncodingSettings, AudioInputDeviceName.UnknownAudioDevice, traceQueueCpp);
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }
            // The source starts last; once it runs, its events drive the encode and packetize
            // chain wired in SetAVResource.
            if (startupResult && source != null)
            {
                try
                {
                    startupResult = source.Startup();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                    startupResult = false;
                }
            }

            if (startupResult)
            {
                TraceQueue.TraceOld(this, TracingLevel.DIAG, "AVResource startup complete for ID {0}", ID);
            }
            else
            {
                TraceQueue.TraceOld(this, TracingLevel.DIAG, "AVResource startup failed for ID {0}, shutting down", ID);
                // Captured before Shutdown, because Shutdown sets ID to -1.
                int failedSourceID = ID;
                Shutdown();

                // Failure is reported through the same status event that sources use, with zero
                // detected dimensions.
                OnEncodeOperationStatus(this, new EncodeOperationStatusEventArgs()
                {
                    SourceID = failedSourceID,
                    OperationStatus = UbiEncodeOperationStatus.Failed_Other,
                    DetectedHActive = 0,
                    DetectedVActive = 0
                });
            }

            return startupResult;
        }

        /// <summary>
        /// Stops the RTCP listener, then audio, then video transport, then the encoder, the audio
        /// source and the frame source. Each stage is nulled even when its Shutdown throws, and
        /// calling this again with nothing built only logs and resets ID.
        /// </summary>
        public void Shutdown()
        {
            // Removing the RTCP listener first means no receiver report can change the bitrate
            // while the stages are torn down.
            ShutdownVideoRtcpReceiver();

            if (avAudioStreamer != null)
            {
                try
                {
                    avAudioStreamer.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                // Nulling each field makes the handlers' null checks drop any event a stage raises
                // after this point.
                avAudioStreamer = null;
            }

            if (audioRtpPacketizer != null)
            {
                try
                {
                    audioRtpPacketizer.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                audioRtpPacketizer = null;
            }

            if (avVideoStreamer != null)
            {
                try
                {
                    avVideoStreamer.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                avVideoStreamer = null;
            }

            if (h264RtpPacketizer != null)
            {
                try
                {
                    h264RtpPacketizer.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                h264RtpPacketizer = null;
            }

            if (videoEncoderServer != null)
            {
                try
                {
                    videoEncoderServer.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                videoEncoderServer = null;
            }

            if (encodedAudioSource != null)
            {
                try
                {
                    encodedAudioSource.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                encodedAudioSource = null;
            }

            if (source != null)
            {
                try
                {
                    source.Shutdown();
                }
                catch (Exception ex)
                {
                    TraceQueue.TraceOld(ex, TracingLevel.ERROR);
                }
                source = null;
            }

            TraceQueue.TraceOld(this, TracingLevel.DIAG, "AVResource shutdown complete for ID {0}", ID);

            // -1 marks the instance as having no running pipeline.
            ID = -1;
        }

        public void StartApplication(string app) {
        }

        /// <summary>
        /// Takes completed compositor output frame and asynchronously encodes it for network transmission.
        /// This method also DBCs and performance monitors.
        /// </summary>
        /// <param name="outputIndex">correlates with the compositor's thread ID-- for clarity, the name of this parameter should be altered to be more representitive of its purpose.  This parameter dictates which compositor output is encoded, as well as which Unicast instance from the sender is used to packetize the output.</param>
        public void EncodeFrameDirectlyFromCompositor(
            int outputIndex)
        {
            // Without both the encoder and the H.264 packetizer, the frame is ignored.
            if (videoEncoderServer == null || h264RtpPacketizer == null)
                return;

            if (!SendVideoData)
                return;

            // Encodes whichever compositor output the index selects, synchronously on the calling
            // thread.
            EncodeData2Result result = videoEncoderServer.EncodeCompositedFrameDirectly(outputIndex);
            if (encodingPerformanceCounter != null && !encodingPerformanceCounter.ReadOnly)
            {
                encodingPerformanceCounter.Increment();
            }
            // The same index is passed on so that the packets go to the matching streamer output.
            h264RtpPacketizer.PacketizeData(result.encodedVideoData, result.timestamp, outputIndex);
            
        }

        /// <summary>
        /// Encodes specified frame.
        /// </summary>
        /// <param name="pixelFormat"></param>
        /// <param name="HActive"></param>
        /// <param name="VActive"></param>
        /// <param name="numImageBytes"></param>
        /// <param name="uncompressedImageData"></param>
        /// <param name="uncompressedImageDataStartOffset">Offset into DMAMemory where the data starts. This offset is not reclaimed when MUX mode is no longer in use. 
        /// For non-mux mode, we want it to be zero.</param>
        /// <returns>true if successful, otherwise false</returns>
        public bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes, DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset)
        {
            // A null PCIe interface means compositor mode; the frame arguments are ignored, and
            // only the start offset picks the output.
            if (ubiPCIInterface == null) /// If we're running in compositor mode, don't try to get frames from a disabled PCIe interface!
            {
                int outputIndex = 0;
                // Example: offset 0 encodes output 0; any positive offset, such as 4096, encodes
                // output 1. This branch returns true whatever happened in the encode.
                if (uncompressedImageDataStartOffset > 0)
                    outputIndex = 1;

                EncodeFrameDirectlyFromCompositor(outputIndex);
                return true;
            }

            // In PCIe mode the frame is handed to the source, whose encode event then drives
            // EncodeDataEventHandler.
            return source.EncodeFrame(pixelFormat, HActive, VActive, numImageBytes, uncompressedImageData, uncompressedImageDataStartOffset);
            
        }

        /// <summary>
        /// Starts multicast and unicast sending for the session on each requested medium whose
        /// streamer exists; it returns true in every case.
        /// </summary>
        public bool StartPlaybackForSession(string session, bool video, bool audio)
        {
            if (video && avVideoStreamer != null)
            {
                avVideoStreamer.StartMulticastSender(session);
                avVideoStreamer.StartUnicastSender(session); // Allocate empty starter vector in AVStreamer 2/2
            }

            if (audio && avAudioStreamer != null)
            {
                avAudioStreamer.StartMulticastSender(session);
                avAudioStreamer.StartUnicastSender(session); // Allocate empty starter vector in AVStreamer 2/2
            }

            return true;
        }

        /// <summary>
        /// Removes every unicast sender before stopping multicast, for video and then audio; the
        /// RTCP listener is not touched here.
        /// </summary>
        public void StopPlaybackForAllSessions()
        {
            if (avVideoStreamer != null)
            {
                avVideoStreamer.RemoveAllUnicastSenders();
                avVideoStreamer.StopMulticastSender();
            }

            if (avAudioStreamer != null)
            {
                avAudioStreamer.RemoveAllUnicastSenders();
                avAudioStreamer.StopMulticastSender();
            }
        }

        /// <summary>
        /// Registers the client's RTP and RTCP destinations, then opens the RTCP listener that
        /// feeds adaptive bitrate; does nothing if video streaming was not built.
        /// </summary>
        public void AddVideoUnicastReceiverForSession(string session, IPEndPoint ipRtpEndPoint, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport)
        {
            if (avVideoStreamer == null)
                return;

            avVideoStreamer.AddRtpUnicastSender(session, ipRtpEndPoint, lowerTransport);
            avVideoStreamer.AddRtcpUnicastSender(session, ipRtcpEndPoint, lowerTransport);
            // Replaces any earlier listener, so the most recently added video client alone drives
            // bitrate adaptation.
            AddActualVideoRtcpUnicastReceiverForSession(session, ipRtcpEndPoint, lowerTransport);
        }

        /// <summary>
        /// Removes both media for the session, then stops the RTCP listener even if that listener
        /// belongs to a different session.
        /// </summary>
        public void RemoveUnicastReceiverForSession(string session)
        {
            RemoveVideoUnicastReceiverForSession(session);
            RemoveAudioUnicastReceiverForSession(session);
            // After this, no receiver reports arrive, so adaptive bitrate stays frozen until
            // another video client is added.
            ShutdownVideoRtcpReceiver();
        }

        public void RemoveVideoUnicastReceiverForSession(string session)
        {
            if (avVideoStreamer == null)
                return;

            avVideoStreamer.RemoveRtpUnicastSender(session);
            avVideoStreamer.RemoveRtcpUnicastSender(session);

        }

        /// <summary>
        /// Unlike the video case, no RTCP listener is opened for audio clients.
        /// </summary>
        public void AddAudioUnicastReceiverForSession(string session, IPEndPoint ipRtpEndPoint, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport)
        {
            if (avAudioStreamer == null)
                return;

            avAudioStreamer.AddRtpUnicastSender(session, ipRtpEndPoint, lowerTransport);
            avAudioStreamer.AddRtcpUnicastSender(session, ipRtcpEndPoint, lowerTransport);
        }

        public void RemoveAudioUnicastReceiverForSession(string session)
        {
            if (avAudioStreamer == null)
                return;

            avAudioStreamer.RemoveRtpUnicastSender(session);
            avAudioStreamer.RemoveRtcpUnicastSender(session);
        }

        /// <summary>
        /// Both dimension properties read straight from the source, so they need a running
        /// pipeline.
        /// </summary>
        public int HActive
        {
            get
            {
                return source.HActive;
            }
        }

        public int VActive
        {
            get
            {
                return source.VActive;
            }
        }

        /// <summary>
        /// TCP maps to the TCP factory; UDP and any other value fall to UDP.
        /// </summary>
        private Calrevel.Net.Simplex.INetworkCommunicationFactory GetCommunicationFactoryFromLowerTransport(LowerTransport lowerTransport)
        {
            switch (lowerTransport)
            {
                case LowerTransport.TCP:
                    return ProtocolCommunicationFactory.TCP;
                case LowerTransport.UDP:
                default:
                    return ProtocolCommunicationFactory.UDP;
            }
        }

        /// <summary>
        /// Builds a new RTCP client on the chosen transport and restarts both bitrate timers, so
        /// the probe and reduction waits count from this moment.
        /// </summary>
        private void AddActualVideoRtcpUnicastReceiverForSession(string session, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport)
        {
            ShutdownVideoRtcpReceiver();
            // Any existing listener is shut down first, so only one listener exists at a time.
            rtcpReceiver = new RtcpClient(GetCommunicationFactoryFromLowerTransport(lowerTransport));
            rtcpReceiver.RtcpReceiverReportReceivedEvent += new RtcpReceiverReportReceivedHandler(rtcpReceiverReportPacketReceiver);
            // Only the port comes from the client's endpoint; the listener binds to every local
            // address.
            rtcpReceiver.Startup(IPAddress.Any, (ipRtcpEndPoint).Port); // Always listen on all interfaces for incoming RTCP packets from clients
            timeOfLastBitrateReduction.Restart(); // Need to restart here, because otherwise timeOfLastBitrateReduction.ElapsedMilliseconds will not be zero here. 
            timeOfLastBitrateIncrease.Restart();
        }

        /// <summary>
        /// Unsubscribes, shuts down and clears the listener; any exception is swallowed, so
        /// Shutdown and session removal always continue.
        /// </summary>
        public void ShutdownVideoRtcpReceiver()
        {
            try
            {
                if (rtcpReceiver != null)
                {
                    // A new delegate built from the same target and method compares equal to the
                    // one added, so this removes the original subscription.
                    rtcpReceiver.RtcpReceiverReportReceivedEvent -= new RtcpReceiverReportReceivedHandler(rtcpReceiverReportPacketReceiver);
                    rtcpReceiver.Shutdown();
                    rtcpReceiver = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each receiver report first reacts to loss, then considers a probe; this order lets a
        /// reduction or a restore restart its timer before the probe check, which blocks a probe on
        /// that same report.
        /// </summary>
        protected void rtcpReceiverReportPacketReceiver(Object sender, RtcpReceiverReportEventArgs eventArgs)
        {
            if (!adaptiveBitrateControl)
            {
                return;
            }
            // The report carries loss as an 8-bit fraction of 256. Example: 1 gives about 0.0039
            // and 0 gives 0, so any nonzero value exceeds the 0.002 target used below.
            double fractionLost = eventArgs.Packet.fractionLost / 256.0;            

            adjustBasedOnPacketLoss(fractionLost);

            // Runs even after a loss reaction, but the restarted timer keeps it from probing right
            // away.
            probeBitrateIncrease();
        }

        /// <summary>
        /// Checks to see if enough time has elapsed (since last bandwidth reduction and 
        /// last bandwith increase) to probe for increase.  Also, checks that max bitrate 
        /// has not been reached.  If all conditions are met, best will be increased 5%.
        /// 
        /// For this to be useful, the adjustBasedOnPacketLoss() method should be called regularly.
        /// </summary>
        private void probeBitrateIncrease()
        {
            // At 4096 kbps or above no probe is made; below that, the 5% step may still be
            // clamped, for example 4000 gives 4200, which clamps to 4096.
            if (encodeBitRateKbs >= maxEncodeKbps)
            {
                return;// Don't probe above max. 
            }

            // The check and the restart happen under one lock, so concurrent reports cannot both
            // start a probe.
            lock (timeOfLastBitrateIncrease)
            {
                // A probe needs more than 5 s since the last reduction and more than 5 s since the
                // last probe, which gives at most one probe every 5 s.
                if (timeOfLastBitrateReduction.ElapsedMilliseconds > 5000 && timeOfLastBitrateIncrease.ElapsedMilliseconds > 5000)
                {
                    timeOfLastBitrateIncrease.Restart();

                    // The current rate is saved before scaling, so a loss report can restore it
                    // exactly.
                    preProbeBitrate = encodeBitRateKbs;
                    probingBitrateIncrease = true;

                    Log.Debug("Increasing bitrate slightly to probe whether it can be handled.");
                    // Example: 2048 × 1.05 = 2150.4, truncated to 2150 kbps.
                    scaleBitrate(1.05);
                }
            }
        }

        /// <summary>
        /// Acts only when the loss reaches the 0.002 target. A pending probe is undone first;
        /// otherwise the rate is cut by 10%, at most once every 3 s and never at the minimum.
        /// </summary>
        private void adjustBasedOnPacketLoss(double fractionLost)
        {
            // Restarted on every report while adaptive control is on.
            rtcpReceiveTimer.Restart();

            // 0.2% loss; since the report has 1/256 resolution, any reported loss at all counts.
            double target = 0.002;
            if (fractionLost >= target) 
            {
                // A loss during a probe undoes the probe without the 3 s wait, and the restarted
                // reduction timer then delays the next probe by 5 s.
                if (probingBitrateIncrease)
                {
                    Log.Debug("Restoring bitrate to value prior to probed increase.");
                    setEncodeBitrate(preProbeBitrate);
                    probingBitrateIncrease = false;
                    timeOfLastBitrateReduction.Restart();
                }
                else
                {
                    // This wait applies only to real reductions, not to restoring a probe.
                    int clientPacketLossTimerLagMs = 3000;
                    if (timeOfLastBitrateReduction.ElapsedMilliseconds > clientPacketLossTimerLagMs) // Only do this at most once every 3 seconds. 
                    {
                        Log.Info("Packet Loss at {0}%, {1} ms after last bitrate modification!", fractionLost * 100, timeOfLastBitrateReduction.ElapsedMilliseconds);
                        // Here the reduction timer is not restarted, so the next loss report
                        // checks the floor again straight away.
                        if (encodeBitRateKbs <= minEncodeKbps)
                        {
                            return;
                        }
                        // Example: 2048 × 0.9 = 1843.2 gives 1843 kbps; 1100 × 0.9 = 990 is
                        // clamped up to 1024.
                        scaleBitrate(0.9);
                        timeOfLastBitrateReduction.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// Empty in this class; because it is protected virtual, a derived class can supply a body.
        /// </summary>
        protected virtual void rtcpPacketReceiver(Object sender, RtcpPacketEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Passes the source's time offset on to the H.264 packetizer.
        /// </summary>
        private void VideoOffsetInSecondsEventHandler(object sender, VideoOffsetInSecondsEventArgs e)
        {
            if ((videoEncoderServer == null) || (e == null))
                return;

            h264RtpPacketizer.OffsetInSeconds = e.OffsetInSeconds;
        }

        /// <summary>
        /// Encodes one source frame and packetizes it on output index 0; frames are dropped while
        /// SendVideoData is false or a stage is missing.
        /// </summary>
        private void EncodeDataEventHandler(object sender, SourceEncodeEventArgs e)
        {
            if (videoEncoderServer == null || e == null || h264RtpPacketizer == null)
                return;

            if (!SendVideoData)
                return;

            // The encode runs synchronously inside the source's event, on the thread that raised
            // it.
            EncodeData2Result result = videoEncoderServer.EncodeData2(e.UncompressedImageDataPointer, e.DataLength, e.PixelDepth);
            
            if (encodingPerformanceCounter != null && !encodingPerformanceCounter.ReadOnly)
            {
                encodingPerformanceCounter.Increment();
            }
            // Index 0 because the source path has only a single output, unlike the compositor
            // path.
            h264RtpPacketizer.PacketizeData(result.encodedVideoData, result.timestamp, 0);
        }


        public bool OverrideDefaultEncodeBitRate
        {
            get
            {
                return overrideDefaultEncodeBitRate;
            }
        }

        /// <summary>
        /// Both flags are set to true by Startup; setting one to false silences that medium without
        /// tearing anything down.
        /// </summary>
        public bool SendAudioData { get; set; }

        public bool SendVideoData { get; set; }

        /// <summary>
        /// Takes effect on the next receiver report; the next Startup overwrites it from the
        /// settings.
        /// </summary>
        public void setAdaptiveRateControl(bool setting)
        {
            adaptiveBitrateControl = setting;
        }

        /// <summary>
        /// Allows Bit Rate of inflight H.264 encoder to be set.
        /// </summary>
        /// <param name="targetKbps">the target bit rate expressed in kilo bits per second, must be in range 1024-4096</param>
        public void setEncodeBitrate(int targetKbps)
        {
            // Example: 5000 becomes 4096, and 500 becomes 1024.
            targetKbps = Math.Max(targetKbps, AVResource.minEncodeKbps);
            targetKbps = Math.Min(targetKbps, AVResource.maxEncodeKbps);

            // An unchanged target returns early, so no log entry is written and the encoder is not
            // called.
            if (targetKbps == encodeBitRateKbs)
            {
                return;
            }

            Log.Info("[ID {0}] Setting new encode bitrate to {1} kbps.", ID, targetKbps);
            encodeBitRateKbs = targetKbps;
            // The field is read once into a local, so the null check and the call use the same
            // reference; the stored rate updates even when no encoder exists.
            EncoderServer encoder = videoEncoderServer;
            if (encoder != null)
                encoder.setBitrate(targetKbps);
        }

        /// <summary>
        /// Scale the bitrate by specified multiplier.
        /// </summary>
        /// <param name="factor"></param>
        public void scaleBitrate(double factor)
        {
            // The product is truncated toward zero before clamping. Example: 3000 × 1.05 = 3150.
            int targetKbps = (int)(encodeBitRateKbs * factor);
            setEncodeBitrate(targetKbps);
        }

        /// <summary>
        /// Only in PCIe mode: it reads the operating config packet, writes it back, then reports
        /// Started with the detected size.
        /// </summary>
        private void ResolutionChangeEventHandler(object sender, ResolutionChangeEventArgs e)
        {
            if ((source == null) || (e == null) || (ubiPCIInterface == null))
                return;

            UbiConfigPacket ubiConfigPacket = new UbiConfigPacket();
            // A failed read returns without raising any status event.
            if (!ubiPCIInterface.GetPacket(ubiConfigPacket, 0, 0, Calrevel.IO.Packets.PacketType.CUBICMUX_OPERATING))
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "Failed to get config packet for resolution change.");
                return;
            }

            //read packet 1.2.   Get UbiConfigPacket and write it
            if (!ubiPCIInterface.WritePacket(ubiConfigPacket, 0, 0, Calrevel.IO.Packets.PacketType.CUBICMUX_OPERATING))
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "Failed to write config packet for resolution change.");
            }

            // Raised even when the write-back failed, since that failure is only logged.
            OnEncodeOperationStatus(this, new EncodeOperationStatusEventArgs()
            {
                SourceID = e.SourceID,
                OperationStatus = UbiEncodeOperationStatus.Started,
                DetectedHActive = e.DetectedHActive,
                DetectedVActive = e.DetectedVActive
            });
        }

        /// <summary>
        /// Receives both relayed source statuses and this class's own Started and Failed_Other
        /// reports.
        /// </summary>
        public event EncodeOperationStatusEventHandler EncodeOperationStatusEvent;

        /// <summary>
        /// Does nothing when there are no subscribers or no arguments.
        /// </summary>
        private void OnEncodeOperationStatus(object sender, EncodeOperationStatusEventArgs operationArgs)
        {
            if ((EncodeOperationStatusEvent == null) || (operationArgs == null))
                return;

            EncodeOperationStatusEvent(sender, operationArgs);
        }

        public int EncodeBitRateKbs 
        {
            get
            {
                return this.encodeBitRateKbs;
            }
        }

        #endregion

        #region VideoPacketCreatedEventHandler with protocol
        /// <summary>
        /// Forwards the index it receives, so each compositor output stays on its own sender.
        /// </summary>
        private void VideoRtpPacketCreatedEventHandler(Object sender, RtpPacket rtpPacket, int index = 0)
        {
            if (avVideoStreamer == null)
                return;

            avVideoStreamer.SendRtp(rtpPacket, index); // Specify index here so that Compositor Output Index is maintained. 
        }

        private void VideoRtcpPacketCreatedEventHandler(Object sender, RtcpPacket rtcpPacket)
        {
            if (avVideoStreamer == null)
                return;

            avVideoStreamer.SendRtcp(rtcpPacket);
        }

        /// <summary>
        /// The index parameter is ignored; audio always goes out on sender 0.
        /// </summary>
        private void AudioRtpPacketCreatedEventHandler(Object sender, RtpPacket rtpPacket, int index = 0)
        {
            if (avAudioStreamer == null)
                return;

            avAudioStreamer.SendRtp(rtpPacket, 0);
        }

        private void AudioRtcpPacketCreatedEventHandler(Object sender, RtcpPacket rtcpPacket)
        {
            if (avAudioStreamer == null)
                return;

            avAudioStreamer.SendRtcp(rtcpPacket);
        }
        #endregion

        /// <summary>
        /// Sends specified KeyboardAction to the source.
        /// </summary>
        /// <param name="action"></param>
        public void SendKey(KeyboardAction action)
        {
            if (source == null)
                return;

            source.SendKey(action);
        }

        /// <summary>
        /// Sends specified CursorAction to the source.
        /// </summary>
        /// <param name="action"></param>
        public void SendMouse(CursorAction action)
        {
            if (source == null)
                return;

            source.SendMouse(action);
        }

        /// <summary>
        /// These SDP and transport properties delegate straight to the packetizers, so they need a
        /// pipeline built with them.
        /// </summary>
        public TransportProtocol VideoTransportProtocol { get { return h264RtpPacketizer.SdpTransportProtocol(); } } 

        public TransportProtocol AudioTransportProtocol { get { return audioRtpPacketizer.SdpTransportProtocol(); } }

        public SetupTransport VideoSetupTransportProtocol { get { return h264RtpPacketizer.SetupTransportProtocol(); } } 

        public SetupTransport AudioSetupTransportProtocol { get { return audioRtpPacketizer.SetupTransportProtocol(); } }

        public String VideoSpsPps { get { return h264RtpPacketizer.SpsPps; } }

        public String AudioSdp { get { return audioRtpPacketizer.SdpString(); } }
        public String VideoSdp { get { return h264RtpPacketizer.SdpString(); } }

        /// <summary>
        /// Null when the channel has no audio encoder, for example any channel other than ID 0.
        /// </summary>
        public MediaDescription AudioMediaDescription { get { return encodedAudioSource == null ? null : encodedAudioSource.AudioMediaDescription(); } }

        /// <summary>
        /// With no multicast endpoint configured, these report IPAddress.None and port 0.
        /// </summary>
        public IPAddress VideoMulticastEndPointAddress { get { return rtpEncodingSettings.VideoMulticastEndPoint == null ? IPAddress.None : rtpEncodingSettings.VideoMulticastEndPoint.Address; } }
        public int VideoMulticastEndPointPort { get { return rtpEncodingSettings.VideoMulticastEndPoint == null ? 0 : rtpEncodingSettings.VideoMulticastEndPoint.Port; } }

        public IPAddress AudioMulticastEndPointAddress { get { return rtpEncodingSettings.AudioMulticastEndPoint == null ? IPAddress.None : rtpEncodingSettings.AudioMulticastEndPoint.Address; } }
        public int AudioMulticastEndPointPort { get { return rtpEncodingSettings.AudioMulticastEndPoint == null ? 0 : rtpEncodingSettings.AudioMulticastEndPoint.Port; } }

        public PerformanceCounter PerfCounter { get { return encodingPerformanceCounter; } }

        /// <summary>
        /// Output of CreateSource, telling Create which stages to build and with which audio device
        /// and pixel format.
        /// </summary>
        private class SourceWithRequirements
        {
            public ISource source;
            public bool hasEncoder;
            public bool hasH264RtpPacketizer;
            public bool hasAudioRtpPacketizer;
            /// <summary>
            /// UnknownAudioDevice here makes Create skip the audio encoder.
            /// </summary>
            public AudioInputDeviceName audioInputDeviceName;
            public UbiPixelFormat uvioImageFormat;
        }

        /// <summary>
        /// Signature shared with OnAudioEncodedEventHandler: encoded bytes plus their timestamp.
        /// </summary>
        public delegate void AudioEncodedEventHandler(object sender, byte[] encodedAudioBytes, CalcNTPTimeStamp.UbiTimeSpan ts);
    }
}
