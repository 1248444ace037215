/*
 * Sends video frames from several sources into hardware encoding through one shared
 * EncoderRoleManager. Startup builds the manager from the RTP options and the PCI interface.
 * BeginSetVideoFrame then creates one QuatezaEncoderInput the first time it sees a source ID and
 * hands that input each frame. Shutdown releases the manager before the inputs, and reset events
 * raised by the manager are passed on through this class's own event.
 */
using System;
using System.Collections.Generic;
using Calrevel.IO.PCIe;
using FENVAVEL.Logging;
using FENVAVEL.Inputs;
using ValreTro.Common;
using ValreTro.Roles.Encoder;
using ValreTro.SystemCore;
using ValreTro.Net;

namespace Calrevel.Quateza.Encoding
{
    public class QuatezaEncoder
    {
        public event ResetPerformanceCountersEventHandler ResetPerformanceCountersEvent;

        /// <summary>
        /// Every read or change of this list happens under currentInputsLock, both in
        /// BeginSetVideoFrame and in Shutdown.
        /// </summary>
        readonly SortedList<Guid, QuatezaEncoderInput> currentInputs = new SortedList<Guid, QuatezaEncoderInput>();
        readonly object currentInputsLock = new object();

        EncoderRoleManager encoderRoleMgr;

        UbiPCIInterface pci;

        /// <summary>
        /// Copied into an input only when that input is created, so setCompositor must be called
        /// before a source's first frame; later calls do not reach inputs that already exist.
        /// </summary>
        protected IntPtr compositorPointer = IntPtr.Zero;
        private RtpOptions _rtpOptions;

        public bool IsRunning { get; private set; }

        public bool Startup(UbiPCIInterface pci, RtpOptions rtpOptions)
        {
            // Calling Shutdown first lets Startup run again on a running instance: the previous
            // manager and inputs are released before new ones are made.
            Shutdown();

            IsRunning = true;

            this.pci = pci;
            _rtpOptions = rtpOptions;

            encoderRoleMgr = new EncoderRoleManager(rtpOptions);
            encoderRoleMgr.ResetPerformanceCountersEvent += this.OnResetPerformanceCountersEventHandler;
            if (!encoderRoleMgr.Startup(pci))
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Failed to initialize Encoder Role Manager.  Shutting down.");
                // After a failure IsRunning is false and the manager is null, so
                // BeginSetVideoFrame returns false until a later Startup succeeds.
                Shutdown();
                return false;
            }

            return true;
        }

        public void Shutdown()
        {
            IsRunning = false;

            if (encoderRoleMgr != null)
            {
                encoderRoleMgr.ResetPerformanceCountersEvent -= this.OnResetPerformanceCountersEventHandler;
                encoderRoleMgr.Shutdown();
                encoderRoleMgr = null;
            }


            TraceQueue.TraceOld(this, TracingLevel.Information, "Shutdown of Quateza Encoder, before currentInputs.Clear.");
            lock (currentInputsLock)
            {
                // Each input is shut down before the inputs are dropped.
                foreach (var input in currentInputs.Values)
                    input.Shutdown();
                currentInputs.Clear();
            }

            pci = null;
        }

        public bool SetRtspUserPass(string userName, string password)
        {
            // Needs a successful Startup; before it or after Shutdown encoderRoleMgr is null and
            // this call throws.
            return encoderRoleMgr.SetRtspUserPass(userName, password);
        }

        public bool ClearRtspUserPass()
        {
            return encoderRoleMgr.ClearRtspAuth();
        }

        public bool BeginSetVideoFrame(Guid sourceID, int sourceIndex, DMAMemory frameData, int frameDataStartOffset, UbiPixelFormat frameDataFormat, int width, int height, int bitRate, bool adaptiveRateControl)
        {
            if (!IsRunning || encoderRoleMgr == null)
                return false;

            try
            {
                QuatezaEncoderInput encoderInput;
                lock (currentInputsLock)
                {
                    // The sourceIndex and compositor pointer given with a source's first frame
                    // stay fixed for that input's lifetime.
                    if (!currentInputs.ContainsKey(sourceID))
                    {

                        var newInput = new QuatezaEncoderInput(_rtpOptions);

                        // Initialize the iGPU proxy in the newly created encoder
                        newInput.setCompositor(compositorPointer);

                        newInput.Startup(encoderRoleMgr, sourceID, sourceIndex);

                        TraceQueue.TraceOld(this, TracingLevel.Information, "Started new encoder for source index {0} with frame start offset {1}", sourceIndex, frameDataStartOffset);

                        currentInputs.Add(sourceID, newInput);

                    }

                    encoderInput = currentInputs[sourceID];
                }

                // Runs outside the lock, so handing off a frame for one source does not hold up
                // lookups for other sources.
                encoderInput.BeginEncodeFrame(frameData, frameDataStartOffset, frameDataFormat, width, height, bitRate, adaptiveRateControl);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one during input startup, is logged and reported as
                // false; an input whose Startup threw is never added to the list.
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred while beginnign to set video frame for source ID {1}: {2}", ex.GetType().Name, sourceID, ex.Message);
                return false;
            }
        }

        public void OnResetPerformanceCountersEventHandler(object sender, EventArgs e)
        {
            if (ResetPerformanceCountersEvent != null)
                ResetPerformanceCountersEvent(sender, e);
        }

        public void setCompositor(IntPtr compositorPointer)
        {
            this.compositorPointer = compositorPointer;
        }
    }
}
