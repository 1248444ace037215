/*
 * Derives a lower-rate source from an existing UvioSource. Once started with a host, it subscribes
 * to the host's EncodeDataEvent and re-raises every third frame through EncodeDataEvent2 under
 * this instance's sourceID. It takes its resolution and input frame memory from the host. Shutdown
 * detaches it from the host again.
 */
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using Calrevel.IO.PCIe;
using ValreTro.Common;
using ValreTro.Roles.Encoder.EventArguments;
using ValreTro.Roles.Encoder.Source;

namespace ValreTro.Roles.Encoder.Sources
{
    class VirtualUvioSource : UvioSource
    {
        private UvioSource source;
        private int frameCounter = 0;

        public event EncodeDataEventHandler EncodeDataEvent2;

        public VirtualUvioSource(int sourceID, int channelIndex, UbiPixelFormat newUncompressedImageFormat, EncoderFPSManager encoderFPSManager) : base(sourceID, null, channelIndex, newUncompressedImageFormat, encoderFPSManager)
        {
            
        }

        /// <summary>
        /// The counter is read before it is incremented, so calls numbered 0, 3 and 6 pass while 1,
        /// 2, 4 and 5 are dropped; a 30 fps host thus yields 10 fps. The host's pointer and length
        /// are passed on unchanged.
        /// </summary>
        private void EncodeDataEventHandler(object sender, SourceEncodeEventArgs e)
        {
            // just pass through the first frame of the 3
            if (frameCounter++ % 3 != 0)
            {
                return;
            }
            if (EncodeDataEvent2 != null)
                EncodeDataEvent2(this, new SourceEncodeEventArgs { SourceID = sourceID, DataLength = e.DataLength, UncompressedImageDataPointer = e.UncompressedImageDataPointer, PixelDepth = e.PixelDepth });
        }

        public bool Startup(UvioSource hostSource)
        {
            // Shutdown must run before the new host is stored, because it unsubscribes from the
            // earlier one.
            Shutdown();
            source = hostSource;
            if (source == null)
            {
                TraceQueue.TraceOld("Virtual Uvio host source null! Aborting Startup.", TracingLevel.VERBOSE, null);
                return false;
            }

            InitPerformanceCounters();

            detectedHActive = source.HActive;
            detectedVActive = source.VActive;
            source.EncodeDataEvent += EncodeDataEventHandler;
            // Takes the frame memory the host returns instead of allocating its own.
            inputFrameMemory = source.getInputFrameMemory();
            IsRunning = true;

            return true;
        }

        public override void Shutdown()
        {
            // Returns early when the source is not running. In Startup, IsRunning is set only
            // after the host is stored and subscribed, so the unsubscribe below has a host to
            // detach from.
            if (!IsRunning)
                return;
            IsRunning = false;
            source.EncodeDataEvent -= EncodeDataEventHandler;
        }
    }
}
