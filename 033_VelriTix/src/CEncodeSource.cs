/*
 * Wraps a native video pipeline that encodes frames, exposing managed entry points that pass work
 * to the VideoConf-specific methods only when the pipeline type is PIPELINE_TYPE_STITCH. Each
 * constructor allocates raw native memory for the pipeline and initializes it in place, freeing
 * that memory if initialization throws. StartEncoding holds the caller's delegate in a GCHandle so
 * the garbage collector keeps it alive. Dispose stops encoding and then releases that handle.
 */
using System;
using System.Runtime.InteropServices;

namespace VelriTix
{
    public partial class CEncodeSource:IDisposable
    {
        public sEncodedaData m_EncodedFrame;
        private readonly sInputParams sInputData;
        /// <summary>
        /// Holds at most one delegate from StartEncoding; any earlier handle is freed before a new
        /// one is stored, and Dispose frees the last one.
        /// </summary>
        private GCHandle delegateHandle;
        private GCHandle statusdelegateHandle;
        private unsafe IPipeline* pPipeline;
        /// <summary>
        /// Native buffer of 1048576 bytes (1 MiB), allocated only by the parameterless constructor.
        /// </summary>
        private unsafe byte* encodedFrameData;
        private EPipeLineType m_ePipeLineType;

        /// <summary>
        /// For any type other than stitch, pPipeline is left unset and EncodeFrame and
        /// getEncodedFrame do nothing.
        /// </summary>
        public unsafe CEncodeSource(sInputParams inputData, int imageFormat, IntPtr compositorInterface)
        {
            sInputData = new sInputParams();
            setCompositor(compositorInterface);
            m_ePipeLineType = (EPipeLineType)inputData.ePipeLineType;
            if (inputData.ePipeLineType == (int)EPipeLineType.PIPELINE_TYPE_STITCH)
            {
                // If the allocation returns null the pipeline stays null; if in-place
                // initialization throws, the catch deletes the raw block and rethrows.
                VideoConfPipeline* pNative = (VideoConfPipeline*)Module1.@new(2352ul);
                try
                {
                    if (pNative != null)
                    {
                        pPipeline = (IPipeline*)VideoConfPipeline.VideoConfPipelineNormal(pNative);
                    }
                    else
                    {
                        pPipeline = (IPipeline*)0;
                    }
                }
                catch
                {
                    Module1.delete((void*)pNative);
                    throw;
                }
            }
            // Settings are copied one field at a time into the private sInputData; the pipeline
            // type is kept separately in m_ePipeLineType.
            sInputData.nWidth = inputData.nWidth;
            sInputData.nHeight = inputData.nHeight;
            sInputData.bd3dAlloc = inputData.bd3dAlloc;
            sInputData.bUseHWLib = inputData.bUseHWLib;
            sInputData.strSourceDir = inputData.strSourceDir;
            sInputData.strOutFile = inputData.strOutFile;
            sInputData.nNumberOfFrames = inputData.nNumberOfFrames;
            sInputData.strFileFormat = inputData.strFileFormat;
            sInputData.strAddress = inputData.strAddress;
            sInputData.isIPV6 = inputData.isIPV6;
            sInputData.gopLength = inputData.gopLength;
            sInputData.nBitRate = inputData.nBitRate;
        }

        /// <summary>
        /// Always builds the pipeline and buffer, but m_ePipeLineType keeps its default value,
        /// which decides whether EncodeFrame does anything.
        /// </summary>
        public unsafe CEncodeSource()
        {
            sInputData = new sInputParams();
            VideoConfPipeline* pNative = (VideoConfPipeline*)Module1.@new(2352ul);
            try
            {
                if (pNative != null)
                {
                    pPipeline = (IPipeline*)VideoConfPipeline.VideoConfPipelineNormal(pNative);
                }
                else
                {
                    pPipeline = (IPipeline*)0;
                }
            }
            catch
            {
                Module1.delete((void*)pNative);
                throw;
            }
            encodedFrameData = (byte*)Module1.AllocateBuffer(1048576ul);
        }

        private void Release()
        {
            StopEncoding();
        }

        public void StartEncoding(Delegate functionPtr)
        {
            if (delegateHandle.IsAllocated)
                delegateHandle.Free();
            // A normal GCHandle keeps the delegate reachable but does not pin it.
            var h = GCHandle.Alloc(functionPtr);
            delegateHandle = h;
        }

        public void EncodeFrame(IntPtr dataPtr, int dataSize, int eImagePixelDepthType, ulong timestamp)
        {
            // Frames for non-stitch pipelines are silently dropped.
            if (m_ePipeLineType == EPipeLineType.PIPELINE_TYPE_STITCH)
                EncodeFrameVideoConf(dataPtr, dataSize, eImagePixelDepthType, timestamp);
        }

        public int getEncodedFrame(IntPtr frameData, out ulong timestamp)
        {
            if (m_ePipeLineType == EPipeLineType.PIPELINE_TYPE_STITCH)
                return getEncodedFrameVideoConf(frameData, out timestamp);
            // Non-stitch pipelines report 0 with a zero timestamp.
            timestamp = 0;
            return 0;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Called with false, this does nothing.
            if (disposing)
            {
                // Encoding stops before the callback handle is freed, so the delegate stays
                // reachable until encoding has stopped.
                StopEncoding();
                if (delegateHandle.IsAllocated)
                    delegateHandle.Free();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
