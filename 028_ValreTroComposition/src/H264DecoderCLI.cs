/*
 * Wraps a native H264Decoder pointer for managed callers: the constructor creates it, init puts it
 * in DXVA mode, then startDecoding and addEncodedFrame pass buffers to DecodeBuffer under one
 * running timestamp. deinit stops, flushes and clears buffers, and Dispose releases the decoder.
 */
using System;

namespace ValreTro.Composition
{
    public partial class H264DecoderCLI : IDisposable
    {
        unsafe protected H264Decoder* m_decoder;
        /// <summary>
        /// Post-incremented on every DecodeBuffer call, so on a new instance the header buffer gets
        /// 0 and the first frame 1.
        /// </summary>
        protected uint m_timestamp;

        unsafe public H264DecoderCLI()
        {
            m_timestamp = 0;
            m_decoder = H264Decoder.Create();
        }

        unsafe public void init(IntPtr pd3d9Device, IntPtr pRenderSurface9)
        {
            m_decoder->Init(decoder_mode.DXVA);
        }

        unsafe public void deinit()
        {
            m_decoder->StopDecoding();
            m_decoder->Flush();
            m_decoder->ClearBuffers();
        }

        unsafe public void startDecoding(IntPtr headerData, int dataSize)
        {
            // The true flag marks this buffer as header data; addEncodedFrame passes false for
            // frames.
            m_decoder->DecodeBuffer((byte *)headerData.ToPointer(), dataSize, true, m_timestamp++);
        }

        unsafe public void addEncodedFrame(IntPtr frameData, int dataSize)
        {
            m_decoder->DecodeBuffer((byte *)frameData.ToPointer(), dataSize, false, m_timestamp++);
        }

        unsafe public bool isUsingHardwareAcceleration()
        {
            return m_decoder->IsUsingHardwareAcceleration();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The decoder is released only on an explicit Dispose; Dispose(false) does nothing
            // here.
            if (disposing)
            {
                ReleaseDecoder();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
