namespace ValreTro.Roles.Encoder.Source
{
    using ValreTro.Roles.Encoder.EventArguments;
    using ValreTro.IO.PCIe;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using FENVAVEL.Logging;
    using Calrevel.IO;
    using Calrevel.IO.Packets;
    using Calrevel.IO.Packets.Ubi;
    using Calrevel.IO.Packets.Vallara;
    using Calrevel.IO.PCIe;
    using FENVAVEL.Inputs;

    /// <summary>
    /// Capture source for one input channel of the card. Startup sizes two DMA buffers from the
    /// detected resolution, and a worker thread reads each frame into them in turn and raises
    /// EncodeDataEvent with a pointer into the buffer.
    /// </summary>
    public class UvioSource : ISource
    {


        /// <summary>
        /// The PCIe interface to watch for notifications on
        /// </summary>
        protected VallaraPCIInterface pciInterface = null;
        protected int channelIndex;
        protected int sourceID;

        /// <summary>
        /// The current time of interrupt
        /// </summary>
        protected DateTime currentInputInterruptTime;



        /// <summary>
        ///The total number of interrupts we have received for the input source
        /// </summary>
        protected double totalInputInterruptsSoFar = 0;

        /// <summary>
        /// A helper flag controlling whether or not to produce debug captyre frames in raw format
        /// </summary>
        protected bool captureDebugFramesInput = false;
        /// <summary>
        /// The number of frames to capture
        /// </summary>
        protected int numberOfFramesToCapture = 100;
        /// <summary>
        /// The index into which we start to capture frames. Note that captures sessions usually need a number of frames to get up to steam
        /// </summary>
        protected int startFrameCaptureIndex = 1000;
        /// <summary>
        /// These start at 1920x1080, and Startup falls back to the same size when the status packet
        /// reports zero for either dimension, so buffer sizing and mouse scaling never see zero
        /// from that path.
        /// </summary>
        protected int detectedHActive = 1920;
        protected int detectedVActive = 1080;
        /// <summary>
        /// The DMA Memory to receive the incoming input frames
        /// </summary>
        protected DMAMemory[] inputFrameMemory;
        protected UbiPixelFormat inputImageFormat = UbiPixelFormat.YUV422_8bit_YUY2;
        /// <summary>
        /// Thread to do processing of the DMA interrupt for Inputs
        /// </summary>
        protected Thread inputInterruptWorkerThread = null;

        /// <summary>
        /// Event to signal that the interrupt is ready for processing
        /// </summary>
        protected AutoResetEvent inputInterruptEvent = null;

        /// <summary>
        /// Helper thread to write out capture frame data
        /// </summary>
        protected SortedList<int, byte[]> imageData = new SortedList<int, byte[]>();        // The actual image data
        protected object imageDataLock = new object();                                      // Lock for the image data dictionary

        /// <summary>
        /// Indications that we have available frames to write for the captured frames.
        /// </summary>
        protected AutoResetEvent imageDataEvent = new AutoResetEvent(false);

        protected DateTime prevInputInterruptTime = DateTime.MinValue;

        /// <summary>
        /// Written on every interrupt, and both branches store the same frame number.
        /// </summary>
        protected uint? inputLastFrame = null;

        /// <summary>
        /// Starts at 33 ms and is replaced by a value in seconds once 66 odd-numbered interrupts
        /// have been counted.
        /// </summary>
        protected double avgInputInterruptDelay = 33.0;
        protected double interruptInputDelay = 0.0;

        protected PerformanceCounter inputInterruptCounter = null;

        EncoderFPSManager encoderFPSManager = null;
        EncoderFPSManager.SourceFPS sourceFPS = null;


        #region DLLImports

        [DllImport("kernel32.dll", EntryPoint = "ZeroMemory")]
        private static extern void ZeroMemory(IntPtr destination, UInt32 length);

        #endregion

        #region EventsAndProperties

        public event EncodeDataEventHandler EncodeDataEvent;
        public event ResolutionChangeEventHandler ResolutionChangeEvent;
        public event VideoOffsetInSecondsEventHandler VideoOffsetInSecondsEvent;
        public event EncodeOperationStatusEventHandler EncodeOperationStatusEvent;

        public int ChannelIndex { get { return channelIndex; } }
        public bool IsRunning { get; protected set; }

        public int HActive { get { return detectedHActive; } }

        public int VActive { get { return detectedVActive; } }

        public int FPS
        {
            get
            {
                if (sourceFPS != null)
                {
                    return sourceFPS.ActualFPS.fps;
                }
                else
                    return 30;
            }
        }

        public bool GenerateThumbnail { get; set; }

        public int ThumbnailWidth { get; set; }

        public int ThumbnailHeight { get; set; }
        #endregion



        public DMAMemory[] getInputFrameMemory()
        {
            return inputFrameMemory;
        }

        protected void OnEncodeOperationStatus(ValreTro.Common.UbiEncodeOperationStatus operationStatus)
        {
            if (EncodeOperationStatusEvent != null)
                EncodeOperationStatusEvent(this, new EncodeOperationStatusEventArgs
                {
                    SourceID = sourceID,
                    OperationStatus = operationStatus
                });
        }


        #region PublicMethods

        public UvioSource(int sourceID, VallaraPCIInterface pci, int channelIndex, UbiPixelFormat newUncompressedImageFormat, EncoderFPSManager encoderFPSManager)
        {
            inputImageFormat = newUncompressedImageFormat;

            pciInterface = pci;
            this.channelIndex = channelIndex;
            this.sourceID = sourceID;
            this.encoderFPSManager = encoderFPSManager;
        }

        public bool Startup()
        {
            try
            {
                // Kill anything that was previously allocated
                Shutdown();

                IsRunning = true;

                InitPerformanceCounters();

                if (encoderFPSManager != null)
                {
                    sourceFPS = new EncoderFPSManager.SourceFPS(sourceID, 30, true);
                    encoderFPSManager.AcquireFPS(sourceFPS);

                    // A zero actual rate means the manager granted no capacity. Startup fails here
                    // and the source never subscribes to interrupts.
                    if (sourceFPS.ActualFPS.fps == 0)
                    {
                        TraceQueue.TraceOld(this, TracingLevel.Error, "Unable to get enough FPS capacity {0}", channelIndex);
                        return false;
                    }

                }

                VallaraStatusPacket status = new VallaraStatusPacket();

                //get the current status packet
                if (!pciInterface.GetPacket(status) )
                {
                    TraceQueue.TraceOld("Failed to get status packet.", TracingLevel.Critical, this);
                }


              
                if (channelIndex == 0)
                {
                    if (status.Input1DetectedHActive == 0 || status.Input1DetectedVActive == 0)
                    {
                        status.Input1DetectedHActive = 1920;
                        status.Input1DetectedVActive = 1080;
                    }

                    detectedHActive = status.Input1DetectedHActive;
                    detectedVActive = status.Input1DetectedVActive;
                    pciInterface.FrameInput1ReceivedEvent += new InterruptDelegate(pciInterface_InputFrameReceivedEvent);
                }
                else
                {
                    if(status.Input2DetectedHActive == 0 ||  status.Input2DetectedVActive == 0)
                    {
                        status.Input2DetectedHActive = 1920;
                        status.Input2DetectedVActive = 1080;
                    }


                    detectedHActive = status.Input2DetectedHActive;
                    detectedVActive = status.Input2DetectedVActive;
                    pciInterface.FrameInput2ReceivedEvent += new InterruptDelegate(pciInterface_InputFrameReceivedEvent);

                }
                //
                // Resolution is not known unless it has returned from the status check
                //
              

                TraceQueue.TraceOld(this, TracingLevel.High, "Encode resolution for Input {0} to {1}x{2}", channelIndex, detectedHActive, detectedVActive);

                // Allocate two frame buffers for input
                inputFrameMemory = new DMAMemory[2];
                // The byte count comes from the format and the pixel count. The worker recomputes
                // it on every pass, so the buffers stay the size they had at Startup.
                int bufferSize = inputImageFormat.GetByteCount(detectedHActive * detectedVActive);

                // We round up the buffer size to the nearest KB, this is hardware requirements
                bufferSize = (bufferSize / 1000);
                bufferSize++;
                bufferSize *= 1000;

                for (int i = 0; i < inputFrameMemory.Length; i++)
                {

                    inputFrameMemory[i] = pciInterface.AllocateDMAMemory((uint)(bufferSize));
                    if (inputFrameMemory[i] == null)
                    {
                        TraceQueue.TraceOld(this, TracingLevel.Error, "Unable to start: failed to allocate DMA frame buffer {0} of {1} for channel index {2}.", i, inputFrameMemory.Length, channelIndex);
                        // Shutdown releases any buffers that were already allocated, so a partial
                        // allocation is not kept.
                        Shutdown();
                        return false;
                    }
                }


                inputInterruptEvent = new AutoResetEvent(false);

                // Start work thread
                inputInterruptWorkerThread = new Thread(InputInterruptWorker);
                inputInterruptWorkerThread.Name = string.Format("Input {0} Interrupt processor", channelIndex);
                inputInterruptWorkerThread.IsBackground = true;
                inputInterruptWorkerThread.Priority = ThreadPriority.AboveNormal;
                inputInterruptWorkerThread.Start();


                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(string.Format("Failed to startup Uvio Source on input {0} : {1}", channelIndex, ex.Message), TracingLevel.Critical, this);
                Shutdown();
                return false;
            }
        }

        public virtual void Shutdown()
        {
            // Cleared first so the interrupt handler and the worker loop both stop before the
            // event is dropped and the buffers are released.
            IsRunning = false;

            if (channelIndex == 0)
                pciInterface.FrameInput1ReceivedEvent -= new InterruptDelegate(pciInterface_InputFrameReceivedEvent);
            else
                pciInterface.FrameInput2ReceivedEvent -= new InterruptDelegate(pciInterface_InputFrameReceivedEvent);

            if (inputInterruptWorkerThread != null)
            {
                // Wakes the worker so it sees IsRunning false and returns. If it does not finish
                // within 10 seconds it is aborted.
                inputInterruptEvent.Set();
                if (!inputInterruptWorkerThread.Join(10000))
                {
                    inputInterruptWorkerThread.Abort();
                }
            }
            inputInterruptWorkerThread = null;
            inputInterruptEvent = null;

            if (inputFrameMemory != null)
            {
                for (int i = 0; i < inputFrameMemory.Length; i++)
                {
                    if (inputFrameMemory[i] != null && pciInterface != null)
                    {
                        // Released while the worker is stopped, so no thread still reads a pointer
                        // into these buffers.
                        pciInterface.ReleaseDMAMemory(inputFrameMemory[i], true);
                    }
                }
                inputFrameMemory = null;
            }

            if(encoderFPSManager != null && sourceFPS != null)
            {
                encoderFPSManager.ReleaseFPS(sourceFPS);
                sourceFPS = null;
            }


        }

        

        

        /// <summary>
        /// Always returns false, because frames reach consumers through EncodeDataEvent raised by
        /// the interrupt worker.
        /// </summary>
        public bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes, DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset)
        {
            // We are propogating from the interrupt callback instead. So do not do anything here
            return false;
        }

        //
        //When we recieve notification from the UVIO board the PCIInterface library will generate an event that
        // we receive here. We check to see if we should be receiving this frame and then we signal our event
        // so that can begin to process the actual data
        //
        protected void pciInterface_InputFrameReceivedEvent(uint frame)
        {
            if (!IsRunning)
                return;

            if (!inputLastFrame.HasValue)
            {
                inputLastFrame = frame;
            }
            else
            {
                inputLastFrame = frame;
            }
           
            if (inputInterruptCounter != null && !(inputInterruptCounter.ReadOnly))
            {
                inputInterruptCounter.Increment();
            }


            if( (frame %2) != 0)
            {
                currentInputInterruptTime = DateTime.UtcNow;
                totalInputInterruptsSoFar++;

                //
                //Set the trigger event to tell the task that we have a frame ready for this input
                // in the specified DMA buffer
                //
                if (IsRunning && inputInterruptEvent != null)
                {
                    inputInterruptEvent.Set();
                }

            
           
                if (prevInputInterruptTime != DateTime.MinValue)
                {
                    // Adds the gap in milliseconds to the previous odd interrupt. The first odd
                    // interrupt only records its time.
                    interruptInputDelay += (currentInputInterruptTime - prevInputInterruptTime).TotalMilliseconds;
                }

                if (totalInputInterruptsSoFar >= 66)
                {
                    // Mean gap over all interrupts so far, converted to seconds. For example, 3300
                    // ms summed over 100 interrupts gives 0.033. The total includes the first
                    // interrupt, which added no gap.
                    avgInputInterruptDelay = interruptInputDelay / totalInputInterruptsSoFar;
                    avgInputInterruptDelay /= 1000;    // to put it into seconds

                    // Reported on every hundredth odd interrupt once at least 66 have been
                    // counted.
                    if ((totalInputInterruptsSoFar % 100) == 0)
                    {
                        if (VideoOffsetInSecondsEvent != null)
                            VideoOffsetInSecondsEvent(this, new VideoOffsetInSecondsEventArgs
                            {
                                SourceID = sourceID,
                                OffsetInSeconds = avgInputInterruptDelay
                            });
                    }
                }


                // Move old pointers up
                if (prevInputInterruptTime != currentInputInterruptTime)
                {
                    prevInputInterruptTime = currentInputInterruptTime;
                }
            }
        }

        /// <summary>
        /// Thread for processing DMA interrupts for input
        /// </summary>
        protected void InputInterruptWorker()
        {
            int currentFrameIndex = 0;
            // Loop while signaled

            int currentIndex = 0;

            Stopwatch timer = Stopwatch.StartNew();
            long total = 0;
            int count = 0;

            ResolutionChangeEventArgs pendingResolutionChange = null;

            // Byte count the DMA buffers were sized for at Startup.
            int maxImageBytes = inputImageFormat.GetByteCount(detectedHActive * detectedVActive);

            if (captureDebugFramesInput)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(saveImageDataWorker), null);
            }

            while (IsRunning)
            {

                int numImageBytes = Math.Min(inputImageFormat.GetByteCount(detectedHActive * detectedVActive), maxImageBytes);

                try
                {
                    // Wait for our signal
                    inputInterruptEvent.WaitOne();
                    //
                    // Check if we were signaled because we're shutting down
                    //
                    if (!IsRunning)
                        return;

                  
                    // The timer covers the read, the resolution check and the event handlers, and
                    // is averaged over every 1000 frames.
                    timer.Restart();

                    //
                    // This will do the actual call to get the frame data from the UVIO board.
                    //
                    VideoFrameReadResult result = pciInterface.ReadVideoFrame(channelIndex, inputFrameMemory[currentFrameIndex]);
                    if (result == null || !result.Success)
                    {
                        TraceQueue.TraceOld("Failed to get video frame from PCI device", TracingLevel.Critical, this);
                        // The buffer index does not advance, so the next read reuses the same
                        // buffer.
                        continue;
                    }

                    //
                    //Check for a resolution change. 
                    //
                    if (result.DetectedHActive != detectedHActive || result.DetectedVActive != detectedVActive)
                    {
                        // Starts a candidate at the new size with StabilizeCount at 150. A frame
                        // of a different size clears the candidate, and the check starts over.
                        if (pendingResolutionChange == null)
                        {
                            //
                            // We have detected up a change in the input resolution. 
                            //  Because we don't want to be flapping resolution we are going to 
                            //  wait until we see X number of consistent frame resolutions before we 
                            //  say that the resolution has actually switched.
                            //
                            pendingResolutionChange = new ResolutionChangeEventArgs();
                            pendingResolutionChange.SourceID = sourceID;
                            pendingResolutionChange.DetectedHActive = result.DetectedHActive;
                            pendingResolutionChange.DetectedVActive = result.DetectedVActive;
                        }
                        else
                        {
                            // The resolution changed in the middle of our last detection.
                            //  note that this is untested on devices that could flap resolution immediately.
                            //  In this case, we would probably want to switch down to a safe resolution and
                            //  continue to run until the point that the resolution stabilized.
                            if (result.DetectedHActive == pendingResolutionChange.DetectedHActive && result.DetectedVActive == pendingResolutionChange.DetectedVActive)
                            {
                                // The post-decrement compares the value from before the decrement,
                                // so 151 more matching frames after the first one are needed
                                // before the switch.
                                if (pendingResolutionChange.StabilizeCount-- <= 0)
                                {
                                    detectedHActive = result.DetectedHActive;
                                    detectedVActive = result.DetectedVActive;

                                    if (ResolutionChangeEvent != null)
                                    {
                                        ResolutionChangeEvent(this, new ResolutionChangeEventArgs
                                        {
                                            SourceID = pendingResolutionChange.SourceID,
                                            DetectedHActive = pendingResolutionChange.DetectedHActive,
                                            DetectedVActive = pendingResolutionChange.DetectedVActive
                                        });
         
                                        //
                                        // Once we have detected the new resolution we need to tell the job controller
                                        //  which is listening for these events in the EventRoute library that we have 
                                        //  detected a new resolution. That controller will then tell all the other listeners
                                        //  that it is time to change. This results in a thread exit.
                                        // 
                                        throw new Exception(string.Format("Resolution changed to {0}x{1}, exiting thread. New transcode job will be created shortly.", pendingResolutionChange.DetectedHActive, pendingResolutionChange.DetectedVActive));
                                    }

                                    // Reached only when nobody subscribes to
                                    // ResolutionChangeEvent. The new size is then taken over
                                    // without exiting.
                                    pendingResolutionChange = null;
                                }
                            }
                            else
                            {
                                pendingResolutionChange = null;
                            }
                        }
                    }
                    currentIndex++;

                    // Capture a number of frames
                    if (captureDebugFramesInput && currentIndex > startFrameCaptureIndex && currentIndex < startFrameCaptureIndex + numberOfFramesToCapture)
                    {
                        int copyCount = numImageBytes;
                        byte[] imageData = new byte[copyCount];
                        Marshal.Copy(inputFrameMemory[currentFrameIndex].DataBuffer, imageData, 0, copyCount);
                        lock (imageDataLock)
                        {
                            this.imageData.Add(currentIndex, imageData);
                        }
                        imageDataEvent.Set();
                    }

                    if (EncodeDataEvent != null)
                    {
                        // The pointer refers to the DMA buffer, which is overwritten two reads
                        // later, so handlers must use the data before then.
                        EncodeDataEvent(this, new SourceEncodeEventArgs
                        {
                            SourceID = sourceID,
                            DataLength = numImageBytes,
                            UncompressedImageDataPointer = inputFrameMemory[currentFrameIndex].DataBuffer,
                            PixelDepth = inputImageFormat
                        });
                    }


                    timer.Stop();

                    total += timer.ElapsedMilliseconds;
                    count++;

                    if (count >= 1000)
                    {
                        TraceQueue.TraceOld(this, TracingLevel.Info, string.Format("Encode per frame time took {0}ms to complete (avg. over {1} frames)", total/count, count), TracingLevel.High, this);
                        total = 0;
                        count = 0;
                    }

                    // Alternates between buffer 0 and buffer 1.
                    currentFrameIndex = (currentFrameIndex + 1) % inputFrameMemory.Length;
                }
                catch (Exception ex)
                {
                    // Catch and move on
                    TraceQueue.TraceOld("Exception processing interrupt: " + ex.Message, TracingLevel.Critical, this);
                }
            }
        }

        
        public void SendKey(ValreTro.Common.KeyboardAction action)
        {
            pciInterface.SendKey(channelIndex, action);
        }

        public void SendMouse(ValreTro.Common.CursorAction action)
        {
            // Mouse positions are passed along with the current resolution, so nothing is sent
            // while either dimension is zero.
            if (HActive == 0 || VActive == 0)
                return;
            pciInterface.SendMouseAction(channelIndex, action, HActive, VActive);
        }

        protected void InitPerformanceCounters()
        {
            try
            {
                // Any failure, including an empty name list, leaves the counter null, and the
                // interrupt handler then skips counting.
                List<string> names = PerfMonCreator.GetPerfMonNamesForInterrupt(channelIndex);
                inputInterruptCounter = new PerformanceCounter("Vallara Encoder Role", names[0], false);
            }
            catch (Exception ex)
            {
                inputInterruptCounter = null;
                inputInterruptCounter = null;
                TraceQueue.TraceOld("Exception installing performance counters: " + ex.Message, TracingLevel.Critical, this);
            }
        }

        //
        //This function grabs any captued image frame and writes the underlying
        // uncompresed image data to a .raw file. This allows us to debug and visualize a capture session
        // to ensure that the codecs are receiving the apporpriate pixel data. This should be
        // left off most of the time.
        //
        protected void saveImageDataWorker(object state)
        {
            string directory = string.Format(@"c:\Temp\{0}", channelIndex);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Loop while we are signaled.
            while (IsRunning)
            {
                // Wait until we are shutting down or we have something to do
                imageDataEvent.WaitOne();

                // Check if we were signaled because we're shutting down
                if (!IsRunning)
                    return;

                int count;
                byte[] data;

                lock (imageDataLock)
                {
                    if (imageData.Count > 0)
                    {
                        count = imageData.Keys[0];
                        data = imageData[count];
                        imageData.Remove(count);
                    }
                    else
                    {
                        continue;
                    }
                }

                string filename = string.Format(@"{0}\imageCapture - {1}.raw", directory, count);

                File.WriteAllBytes(filename, data);
            }
        }

        #endregion


    }
}
