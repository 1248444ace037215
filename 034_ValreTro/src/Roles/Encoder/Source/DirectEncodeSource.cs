/*
 * Acts as an encoder input that passes on frame notifications without pixel data. While the source
 * is running, each EncodeFrame call raises EncodeDataEvent with an empty payload (zero length,
 * IntPtr.Zero, format NONE), not the buffer it was handed. Startup first resets through Shutdown,
 * then marks the source running and tries to attach a writable interrupt performance counter.
 * EncodeFrame returns false before Startup and again after Shutdown. Resolution and frame-rate
 * queries return fixed or initial values, because nothing in this class changes them.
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
    /// Encapsulates the DirectEncodeSource SDI Input
    /// </summary>
    public class DirectEncodeSource : ISource
    {
        protected int channelIndex;
        protected int sourceID;

        protected DateTime currentInputInterruptTime;
        protected DateTime prevInputInterruptTime = DateTime.MinValue;
        protected double totalInputInterruptsSoFar;
        protected double avgInputInterruptDelay = 33;
        protected double interruptInputDelay = 0;
        protected bool captureDebugFramesInput;
        protected int numberOfFramesToCapture = 100;
        protected int startFrameCaptureIndex = 1000;

        /// <summary>
        /// Initial resolution reported through HActive and VActive. No code in this class updates
        /// these values, so callers see 1920x1080.
        /// </summary>
        protected int detectedHActive = 1920;
        protected int detectedVActive = 1080;

        /// <summary>
        /// Holds the input format dictated by the signal
        /// </summary>
        protected UbiPixelFormat inputImageFormat = UbiPixelFormat.ARGB32;

        protected DMAMemory[] inputFrameMemory;
        protected Thread inputInterruptWorkerThread;
        protected AutoResetEvent inputInterruptEvent;
        protected uint? inputLastFrame;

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
        /// Fixed at 30 whatever the input signal carries.
        /// </summary>
        public int FPS
        {
            get
            {
                return 30;
            }
        }

        /// <summary>
        /// Wraps the status with this source's sourceID. It is delivered only when at least one
        /// handler is attached, so with no subscribers the call does nothing.
        /// </summary>
        protected void OnEncodeOperationStatus(UbiEncodeOperationStatus operationStatus)
        {
            if (EncodeOperationStatusEvent != null)
                EncodeOperationStatusEvent(this, new EncodeOperationStatusEventArgs() { SourceID = sourceID, OperationStatus = operationStatus });
        }

        public DirectEncodeSource(int converterIndex, int sourceID, UbiPixelFormat newUncompressedImageFormat)
        {
            this.inputImageFormat = newUncompressedImageFormat;
            this.sourceID = sourceID;
        }

        /// <summary>
        /// Starts up the source...
        /// </summary>
        /// <returns></returns>
        public bool Startup()
        {
            try
            {
                // Shutdown runs first so that a repeated Startup begins from the stopped state.
                // IsRunning is set before the counters are created, and InitPerformanceCounters
                // catches its own exceptions, so a missing counter does not make Startup return
                // false.
                Shutdown();
                IsRunning = true;
                InitPerformanceCounters();
                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(string.Format("Failed to startup Uvio Source on input {0} : {1}", this.channelIndex, ex.Message), TracingLevel.HIGH, this);
                // After a failure the source is left stopped, so EncodeFrame keeps returning
                // false.
                Shutdown();
                return false;
            }
        }

        /// <summary>
        /// Shuts down the source...
        /// </summary>
        public virtual void Shutdown()
        {
            // Only the running flag is cleared. EncodeFrame checks that flag and returns false
            // from then on.
            IsRunning = false;
        }

        /// <summary>
        /// This tells the DirectEncodeSource to encode a frame.
        /// </summary>
        /// <param name="pixelFormat">format of the frame</param>
        /// <param name="HActive">horiz resolution</param>
        /// <param name="VActive">vert resolution</param>
        /// <param name="numImageBytes">size in bytes</param>
        /// <param name="uncompressedImageData">pointer to memory</param>
        /// <param name="uncompressedImageDataStartOffset">offset</param>
        /// <returns>true is successful</returns>
        public bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes, DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset)
        {
            // if we're not running, just return
            if (IsRunning == false)
            {
                return false;
            }

            // The incoming buffer, size and format are not forwarded: handlers receive DataLength
            // 0, IntPtr.Zero and UbiPixelFormat.NONE, so they must not read pixel data from this
            // event. With no subscribers the call still returns true.
            if (EncodeDataEvent != null)
            {
                EncodeDataEvent(this, new SourceEncodeEventArgs { SourceID = sourceID, DataLength = 0, UncompressedImageDataPointer = IntPtr.Zero, PixelDepth = UbiPixelFormat.NONE });
            }

            return true;
        }

        protected void InitPerformanceCounters()
        {
            try
            {
                // Counter names are looked up by channel index, and only the first returned name
                // is used. Passing false opens the counter for writing. If the lookup or the
                // counter fails, the exception is caught and the counter stays null, so later code
                // must cope with a null counter.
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

        [DllImport("kernel32.dll", EntryPoint = "ZeroMemory")]
        static extern void ZeroMemory(IntPtr destination, uint length);
    }
}
