using System;

namespace ValreTro.Composition
{
    public partial class H264DecoderCLI
    {
        unsafe void ReleaseDecoder()
        {
            if (m_decoder != null)
            {
                m_decoder->StopDecoding();
                Module1.delete(m_decoder);
                m_decoder = null;
            }
        }
    }
}
