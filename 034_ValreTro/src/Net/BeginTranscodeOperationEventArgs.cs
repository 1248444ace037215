using System;
using FENVAVEL.Inputs;
using ValreTro.Common;
using ValreTro.Encode;

namespace ValreTro.Net
{
    /// <summary>
    /// Describes one transcode operation: the source to read, the stream it becomes (for RTSP, its
    /// ID is the source index in the URL and its port the server's), the encode settings and the
    /// pixel format of the frames that will be handed in.
    /// </summary>
    public class BeginTranscodeOperationEventArgs : EventArgs
    {
        public BeginTranscodeOperationEventArgs(Source inputSource, Source outputSource, RtpEncodingSettings settings, UbiPixelFormat pixelFormat)
        {
            InputSource = inputSource;
            OutputSource = outputSource;
            Settings = settings;
            PixelFormat = pixelFormat;
        }

        public Source InputSource { get; private set; }

        public Source OutputSource { get; private set; }

        public RtpEncodingSettings Settings { get; private set; }

        public UbiPixelFormat PixelFormat { get; private set; }
    }
}
