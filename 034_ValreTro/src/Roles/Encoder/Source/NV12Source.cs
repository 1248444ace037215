/*
 * Feeds the encoder with NV12 frames. Each frame handed to EncodeFrame is converted from RGBX by a
 * converter taken from a shared pool at construction, and the converted buffer is announced
 * through EncodeDataEvent. The converter's life follows this source's. Startup runs Shutdown,
 * which stops the converter, then starts the converter again and returns its result; Shutdown
 * stops it. Frames are ignored while the source is not running, and no conversion is done when
 * nobody subscribes to EncodeDataEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using FENVAVEL.Logging;
using FENVAVEL.Inputs;

using ValreTro.Common;
using ValreTro.Roles.Encoder.EventArguments;
using Calrevel.IO.PCIe;

namespace ValreTro.Roles.Encoder.Source
{

    /// <summary>
    /// Converts incoming frames to NV12 and passes them to the encoder
    /// </summary>
    public class NV12Source : ISource
    {
        protected UbiPCIInterface pciInterface;
        protected int channelIndex;
        protected int sourceID;

        protected DateTime currentInputInterruptTime;
        protected double totalInputInterruptsSoFar;
        protected bool captureDebugFramesInput;
        protected Calrevel.IO.PCIe.DMAMemory[] inputFrameMemory;
        protected Thread inputInterruptWorkerThread;
        protected AutoResetEvent inputInterruptEvent;
        protected uint? inputLastFrame;

        /// <summary>
        /// A single converter serves this source for its whole lifetime. It is acquired in the
        /// constructor and afterwards only started and stopped, never acquired again.
        /// </summary>
        private RGBXToNV12Converter converter;

        [DllImport("kernel32.dll", EntryPoint = "ZeroMemory")]
        static extern void ZeroMemory(IntPtr destination, uint length);

        public event EncodeDataEventHandler EncodeDataEvent;
        public event ResolutionChangeEventHandler ResolutionChangeEvent;
        public event VideoOffsetInSecondsEventHandler VideoOffsetInSecondsEvent;
        public event EncodeOperationStatusEventHandler EncodeOperationStatusEvent;

        protected PerformanceCounter inputInterruptCounter;


        /// <summary>
        /// Gets Channel index
        /// </summary>
        public int ChannelIndex
        {
            get
            {
                return channelIndex;
            }
        }

        /// <summary>
        /// Gets true if running, false otherwise
        /// </summary>
        public bool IsRunning { get; protected set; }

        /// <summary>
        /// Gets detected HActive
        /// </summary>
        public int HActive
        {
            get
            {
                return detectedHActive;
            }
        }
        /// <summary>
        /// Gets detected VActive
        /// </summary>
        public int VActive
        {
            get
            {
                return detectedVActive;
            }
        }

        public bool GenerateThumbnail { get; set; }
        public int ThumbnailWidth { get; set; }
        public int ThumbnailHeight { get; set; }

        /// <summary>
        /// Reported as 30 whatever the actual input rate is.
        /// </summary>
        public int FPS
        {
            get
            {
                return 30;
            }
        }

        protected void OnEncodeOperationStatus(UbiEncodeOperationStatus operationStatus)
        {
            if (EncodeOperationStatusEvent != null)
                EncodeOperationStatusEvent(this, new EncodeOperationStatusEventArgs() { SourceID = sourceID, OperationStatus = operationStatus });
        }

        protected DateTime prevInputInterruptTime = DateTime.MinValue;
        protected double avgInputInterruptDelay = 33;
        protected double interruptInputDelay = 0;
        protected int numberOfFramesToCapture = 100;
        protected int startFrameCaptureIndex = 1000;
        /// <summary>
        /// Initial values returned by HActive and VActive. Nothing in this class updates them.
        /// </summary>
        protected int detectedHActive = 1920;
        protected int detectedVActive = 1080;
        /// <summary>
        /// The constructor always overwrites this NV12 initializer with its argument, so the stored
        /// format is whatever the caller passes.
        /// </summary>
        protected UbiPixelFormat inputImageFormat = UbiPixelFormat.NV12;


        /// <summary>
        /// The pool is dereferenced here, so a null pool throws during construction. Startup and
        /// EncodeFrame use the acquired converter without a null check. The argument 1 is passed to
        /// Acquire as given.
        /// </summary>
        public NV12Source(int converterIndex, int sourceID, UbiPixelFormat newUncompressedImageFormat, UbiPCIInterface pci, RGBXToNV12ConverterPool rgbxToNV12ConverterPool)
        {
            this.inputImageFormat = newUncompressedImageFormat;
            this.sourceID = sourceID;
            this.pciInterface = pci;     
            this.converter = rgbxToNV12ConverterPool.Acquire(1);       
        }


        /// <summary>
        /// Starts up the source...
        /// </summary>
        /// <returns></returns>
        public bool Startup()
        {
            try
            {
                // Shutdown runs first so the converter is stopped before it is started again.
                // IsRunning is already true when converter.Startup runs, and converter.Startup's
                // return value becomes this method's result. An exception from any step is logged
                // and the source is shut down.
                Shutdown();
                IsRunning = true;
                InitPerformanceCounters();
                return converter.Startup();
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(string.Format("Failed to startup Uvio Source on input {0} : {1}", this.channelIndex, ex.Message), TracingLevel.HIGH, this);
                Shutdown();
                return false;
            }
        }

        /// <summary>
        /// Shuts down the source...
        /// </summary>
        public virtual void Shutdown()
        {
            IsRunning = false;

            // The null check lets Shutdown complete even when the pool handed back no converter.
            if(converter != null)
            {
                converter.Shutdown();
            }
        }

        /// <summary>
        /// This tells the NV12Source to encode a frame.
        /// </summary>
        /// <param name="pixelFormat">format of the frame</param>
        /// <param name="HActive">horiz resolution</param>
        /// <param name="VActive">vert resolution</param>
        /// <param name="numImageBytes">size in bytes</param>
        /// <param name="uncompressedImageData">pointer to memory</param>
        /// <param name="uncompressedImageDataStartOffset">offset</param>
        /// <returns>true is successful</returns>
        public bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes, Calrevel.IO.PCIe.DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset)
        {
            // if we're not running, just return
            if (IsRunning == false)
            {
                return false;
            }

            // Conversion runs only when a handler is attached. Frames that arrive with no
            // subscribers are dropped without any conversion work.
            if (EncodeDataEvent != null)
            {
                // The result is cast with "as", so a result of any other type becomes null. That
                // case is treated like a failed conversion, and no event is raised.
                RGBXToNV12ConverterResult result = converter.ConvertRGBXToNV12(uncompressedImageData,
                    uncompressedImageDataStartOffset,
                    HActive,
                    VActive,
                    numImageBytes,
                    pixelFormat) as RGBXToNV12ConverterResult;

                if(result != null && result.Success == true)
                {
                    // Handlers receive the converter's output pointer and size with format NV12,
                    // not the caller's DMA buffer. The method returns true even when conversion
                    // fails, so its return value only tells whether the source was running.
                    EncodeDataEvent(this, new SourceEncodeEventArgs { SourceID = sourceID, DataLength = result.NV12DesktopBmpSize, UncompressedImageDataPointer = result.NV12ImageDataPointer, PixelDepth = UbiPixelFormat.NV12 });   
                }            
            }

            return true;
        }

        protected void InitPerformanceCounters()
        {
            try
            {
                // Only the first name in the channel's list is used, and false opens the counter
                // for writing. Any failure, including an empty list, is caught and leaves the
                // counter null.
                List<String> perf = PerfMonCreator.GetPerfMonNamesForInterrupt(channelIndex);
                inputInterruptCounter = new PerformanceCounter("Ubi Encoder Role", perf[0], false);
            }
            catch (Exception ex)
            {
                inputInterruptCounter = null;
                inputInterruptCounter = null;
                TraceQueue.TraceOld("Exception installing performance counters: " + ex.Message, TracingLevel.HIGH, this);
            }
        }

        public void SendKey(KeyboardAction action)
        {
            throw new NotImplementedException();
        }

        public void SendMouse(CursorAction action)
        {
            throw new NotImplementedException();
        }
    }
}
