using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelriTix
{
    /// <summary>
    /// The pipeline half of CEncodeSource: the calls that reach the native encoder pipeline.
    /// </summary>
    public partial class CEncodeSource
    {
        private IntPtr m_pCompositor;

        /// <summary>
        /// Builds the pipeline like the three-argument constructor, keeps the status callback for
        /// the native side and hands the size, GOP length, bitrate and compositor to the pipeline.
        /// </summary>
        public unsafe CEncodeSource(sInputParams inputData, ThreadStart statusCallback, int imageFormat, IntPtr compositorInterface)
            : this(inputData, imageFormat, compositorInterface)
        {
            statusdelegateHandle = GCHandle.Alloc(statusCallback);
            if (pPipeline != null)
            {
                pPipeline->Init(sInputData.nWidth, sInputData.nHeight, sInputData.gopLength, sInputData.nBitRate);
                pPipeline->SetCompositor(m_pCompositor);
            }
        }

        public unsafe void setCompositor(IntPtr compositorInterface)
        {
            m_pCompositor = compositorInterface;
            if (pPipeline != null)
            {
                pPipeline->SetCompositor(compositorInterface);
            }
        }

        /// <summary>
        /// Encodes the compositor's output buffer outputIndex; frames for any non-stitch pipeline
        /// type are dropped.
        /// </summary>
        public unsafe void EncodeFrame(int outputIndex, ulong timestamp)
        {
            if (m_ePipeLineType == EPipeLineType.PIPELINE_TYPE_STITCH && pPipeline != null)
                pPipeline->EncodeCompositorOutput(outputIndex, timestamp);
        }

        public unsafe void EncodeFrameVideoConf(IntPtr dataPtr, int dataSize, int eImagePixelDepthType, ulong timestamp)
        {
            if (pPipeline != null)
                pPipeline->EncodeFrame((byte*)dataPtr.ToPointer(), dataSize, eImagePixelDepthType, timestamp);
        }

        /// <summary>
        /// Copies the next encoded frame to frameData; returns its length, 0 when none is ready.
        /// </summary>
        public unsafe int getEncodedFrameVideoConf(IntPtr frameData, out ulong timestamp)
        {
            ulong frameTimestamp = 0;
            int length = 0;
            if (pPipeline != null)
                length = pPipeline->GetEncodedFrame((byte*)frameData.ToPointer(), &frameTimestamp);
            timestamp = frameTimestamp;
            return length;
        }

        /// <summary>Scales the current encode bitrate by the given factor.</summary>
        public unsafe void scaleBitrate(double factor)
        {
            if (pPipeline != null)
                pPipeline->ScaleBitrate(factor);
        }

        /// <summary>Sets the encode bitrate in kbps.</summary>
        public unsafe void setBitrate(int bitRateKbps)
        {
            if (pPipeline != null)
                pPipeline->SetBitrate(bitRateKbps);
        }

        /// <summary>
        /// Stops and frees the pipeline and the output buffer; repeated calls do nothing.
        /// </summary>
        public unsafe void StopEncoding()
        {
            if (pPipeline != null)
            {
                pPipeline->Stop();
                Module1.delete(pPipeline);
                pPipeline = null;
            }
            if (encodedFrameData != null)
            {
                Module1.delete(encodedFrameData);
                encodedFrameData = null;
            }
            if (statusdelegateHandle.IsAllocated)
                statusdelegateHandle.Free();
        }
    }
}
