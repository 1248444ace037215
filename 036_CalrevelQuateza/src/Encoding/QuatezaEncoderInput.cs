/*
 * Encodes the frames of one video source on its own worker thread. BeginEncodeFrame runs on the
 * caller's thread: it applies bitrate or adaptive-rate changes straight to the live AVResource,
 * stores the latest frame parameters in the next* fields and signals the worker. The worker opens
 * a new transcode session on the shared EncoderRoleManager whenever the frame size or pixel format
 * changes or no session exists yet. It then encodes the stored frame from DMA memory. Startup must
 * run before any frame is submitted; Shutdown stops the worker and detaches the manager.
 */
using System;
using System.Threading.Tasks;
using Calrevel.IO.PCIe;
using FENVAVEL.Logging;
using FENVAVEL.Inputs;
using ValreTro.Roles.Encoder;
using ValreTro.SystemCore;
using ValreTro.Net;
using ValreTro.Common;
using System.Threading;
using Calrevel.Threading.Tasks;
using Calrevel.IO.Packets.Ubi;

namespace Calrevel.Quateza.Encoding
{
    public partial class QuatezaEncoderInput
    {
        #region constants
        /// <summary>
        /// 554 is the standard RTSP port, and every output stream this class describes uses it.
        /// </summary>
        const int RtspPort = 554;
        #endregion

        EncoderRoleManager encoder;
        AutoResetWorker encoderWorker;

        /// <summary>
        /// Frame metadata used to offload encode work to the encoderWorker Task.
        /// Use this instead of capturing in local closure -- less GC churn.
        /// Use this instead of passing with Worker as state parameter -- that wouldn't let us 'replace'
        /// metadata if subsequent requests arrive before the previous one has taken effect.
        /// </summary>
        private DMAMemory nextEncodeFramePtr = null;
        private int nextEncodeFrameStartOffset;
        private int nextEncodeFrameHActive;
        private int nextEncodeFrameVActive;
        private UbiPixelFormat nextEncodeFramePixelFormat;
        private int nextEncodeFrameBitRate = 0;
        private bool nextAdaptiveRateControlSetting = false;

        /// <summary>
        /// optional, can pass null instead.
        /// </summary>
        private readonly RtpOptions _rtpOptions;


        readonly object encoderSourceLock = new object();

        /// <summary>
        /// The live session resource: replaced by the worker under encoderSourceLock and null until
        /// the first session opens.
        /// </summary>
        private AVResource EncoderSource { get; set; }
        /// <summary>
        /// HActive, VActive and PixelFormat hold the geometry of the current session and are
        /// compared with the next* values to decide when to restart it.
        /// </summary>
        private int HActive { get; set; }
        private int VActive { get; set; }

        private bool IsRunning { get; set; }
        private Guid SourceID { get; set; }
        private int SourceIndex { get; set; }

        private UbiPixelFormat PixelFormat { get; set; }

        /// <summary>
        /// The last requested values, so BeginEncodeFrame only calls the encoder on a change;
        /// because they start at 0 and false, the first frame with a nonzero bitrate counts as a
        /// change.
        /// </summary>
        private int currentBitrate = 0;
        private bool currentADRSetting = false;

        public static Guid CompositorOutput1ID { get { return new Guid("{D2E98B47-97F3-4AD6-A5C2-AD84976B75B8}"); } }
        public static Guid CompositorOutput2ID { get { return new Guid("{FE700F45-3CB6-4C15-9AF6-14A27C29938F}"); } }

        /// <summary>
        /// Passed on to the role manager in Startup, so setCompositor has to come first.
        /// </summary>
        IntPtr compositorPointer = IntPtr.Zero;

        public QuatezaEncoderInput(RtpOptions rtpOptions)
        {
            _rtpOptions = rtpOptions;
        }

        public void setCompositor(IntPtr compositorPointer)
        {
            this.compositorPointer = compositorPointer;
        }

        public bool Startup(EncoderRoleManager encoder, Guid sourceID, int sourceIndex)
        {
            // Calling Shutdown first stops any earlier worker before a new one is created.
            Shutdown();

            IsRunning = true;

            // Initialize the iGPU based on the iGPU proxy from the compositor
            encoder.setCompositor(compositorPointer);


            this.encoder = encoder;
            SourceIndex = sourceIndex;
            SourceID = sourceID;

            encoderWorker = new AutoResetWorker(); //AutoReset is fine here because we're always setting the next row to encode before firing Set()
            // The worker gets a dedicated thread at above-normal priority instead of a thread-pool
            // thread.
            encoderWorker.UseThreadPoolThread = false;
            encoderWorker.WorkerThreadPriority = System.Threading.ThreadPriority.AboveNormal;
            // The lambda reads IsRunning each time it is called, so it sees the flag that Shutdown
            // clears.
            encoderWorker.Startup(encodeWorkerThread_DoWork, null, () => IsRunning, 0);

            return true;
        }

        internal void Shutdown()
        {
            // The flag is cleared before the worker is stopped, so BeginEncodeFrame ignores frames
            // from then on. EncoderSource and the session geometry are left unchanged here.
            IsRunning = false;

            if (encoderWorker != null)
            {
                encoderWorker.Shutdown();
                encoderWorker = null;
            }

            encoder = null;
            SourceID = Guid.Empty;
            SourceIndex = -1;
        }

        public void BeginEncodeFrame(DMAMemory sourceImagePtr, int sourceImageStartOffset, UbiPixelFormat format, int width, int height, int bitRate, bool adaptiveRateControl)
        {
            if (!IsRunning)
                return;


            // Example: current 4000, request 6000 with a live source, so setEncodeBitrate(6000)
            // runs and current becomes 6000; the next frame at 6000 makes no call. With no source
            // the new rate is still recorded, so it is not sent again later by this method.
            if (currentBitrate != bitRate)
            {
                if (EncoderSource != null)
                {
                    TraceQueue.TraceOld(String.Format("Requested Encoder bitrate changed from {0} to {1} kbps", currentBitrate, bitRate));
                    EncoderSource.setEncodeBitrate(bitRate);
                }
                else
                {
                    TraceQueue.TraceOld(String.Format("(NOT Setting new Encoder bitrate to {0} kbps, due to uninitialized EncoderSource!)", bitRate));
                }
                currentBitrate = bitRate;
            }

            if (currentADRSetting != adaptiveRateControl)
            {
                if (EncoderSource != null)
                {
                    TraceQueue.TraceOld(String.Format("Requested Adaptive bitrate changed from {0} to {1}", currentADRSetting, adaptiveRateControl));

                    // The bitrate is sent again after the mode switch even if it did not change,
                    // and currentBitrate is brought in line so the check above stays consistent.
                    EncoderSource.setAdaptiveRateControl(adaptiveRateControl);

                    EncoderSource.setEncodeBitrate(bitRate);
                }
                else
                {
                    TraceQueue.TraceOld(String.Format("(NOT Changing Adaptive bitrate setting to {0}, due to uninitialized EncoderSource!)", adaptiveRateControl));
                }
                currentADRSetting = adaptiveRateControl;
                currentBitrate = bitRate;
            }


            // The worker reads whatever values are present when it runs, so frames submitted
            // between two passes are not encoded one by one.
            nextEncodeFramePtr = sourceImagePtr;
            nextEncodeFrameStartOffset = sourceImageStartOffset;
            nextEncodeFrameHActive = width;
            nextEncodeFrameVActive = height;
            nextEncodeFramePixelFormat = format;
            nextEncodeFrameBitRate = bitRate;
            nextAdaptiveRateControlSetting = adaptiveRateControl;

            // Signalled only after every field has been written, so a pass started by this call
            // sees the whole set.
            encoderWorker.Set();
        }

        private Task encodeWorkerThread_DoWork(object state)
        {
            try
            {
                try
                {

                    lock (encoderSourceLock)
                    {
                        // A zero width or height skips the pass and keeps the current session. The
                        // trace shows the current session's size, not the requested one.
                        if (nextEncodeFrameHActive == 0 || nextEncodeFrameVActive == 0)
                        {
                            TraceQueue.TraceOld(String.Format("(not starting Encode session for {0} x {1} dimensions, format {2})", this.HActive, this.VActive, nextEncodeFramePixelFormat));
                            return Task.FromResult(false);
                        }

                        // Example: a change from 1920x1080 to 1280x720, a new pixel format, or no
                        // session at all makes the worker end the manager's transcode operations
                        // and begin a new one.
                        if (nextEncodeFrameHActive != HActive || nextEncodeFrameVActive != VActive || nextEncodeFramePixelFormat != PixelFormat || EncoderSource == null)
                        {
                            TraceQueue.TraceOld(String.Format("**** NEW ENCODE SESSION for {0} x {1}, format {2}, EncSource: {3}", nextEncodeFrameHActive, nextEncodeFrameVActive, nextEncodeFramePixelFormat, EncoderSource));

                            // The geometry is updated before the source descriptions are built,
                            // because GetInputSource and GetOutputSource read these properties.
                            HActive = nextEncodeFrameHActive;
                            VActive = nextEncodeFrameVActive;
                            PixelFormat = nextEncodeFramePixelFormat;

                            encoder.EndTranscodeOperationsSync();

                            BeginTranscodeOperationEventArgs beginSourceEncodingArgs = new BeginTranscodeOperationEventArgs(GetInputSource(), GetOutputSource(), GetEncodingSettings(), PixelFormat);

                            var encoderResource = encoder.BeginTranscodeOperationSync(beginSourceEncodingArgs);
                            // If the result is not an AVResource, EncoderSource stays null; no
                            // frame is encoded and the next pass tries to open a session again.
                            EncoderSource = encoderResource as AVResource;
                            if (EncoderSource != null)
                                TraceQueue.TraceOld(this, TracingLevel.Debug3, $"QuatezaEncoderInput: Encoder work thread. Initialized EncoderSource to {EncoderSource}, resolution: {HActive}x{VActive}");
                        }
                    }

                    // Encoding runs outside the lock and uses the session geometry. The buffer
                    // length comes from the pixel format and the dimensions.
                    if (EncoderSource != null)
                        EncoderSource.EncodeFrame(PixelFormat, HActive, VActive,
                            Calrevel.IO.Packets.Ubi.Extensions.GetByteCount(PixelFormat, HActive, VActive), nextEncodeFramePtr, nextEncodeFrameStartOffset);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the worker goes on; the task still completes with
                    // true.
                    TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred while encoding frame for source ID {1}: {2}", ex.GetType().Name, SourceID, ex);
                }
            }
            finally
            {
                // The frame reference is kept after a pass: the compositor passes the same buffer
                // every frame, so clearing it here would lose a frame submitted during the pass.
                // It is dropped once the input stops.
                if (!IsRunning)
                    nextEncodeFramePtr = null;
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Describes the RTSP output for the current session, with its ID set to the source index
        /// and audio turned off.
        /// </summary>
        RtspStreamSource GetOutputSource()
        {
            var outputSource = new RtspStreamSource()
            {
                ID = SourceIndex,
                HActive = HActive,
                VActive = VActive,

                IsAudioAvailable = false,
                Port = RtspPort
            };

            return outputSource;
        }

        /// <summary>
        /// Describes the input side of the session, named after the source ID's string form.
        /// </summary>
        UbiVideoSource GetInputSource()
        {
            var inputSource = new UbiVideoSource()
            {
                ID = SourceIndex,
                HActive = HActive,
                VActive = VActive,

                Name = SourceID.ToString()
            };

            return inputSource;
        }
    }
}
