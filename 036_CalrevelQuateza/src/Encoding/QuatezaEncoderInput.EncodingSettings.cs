using ValreTro.Encode;

namespace Calrevel.Quateza.Encoding
{
    public partial class QuatezaEncoderInput
    {
        /// <summary>
        /// The settings a new encode session starts with: the session's size on the RTSP port,
        /// video only, at the bitrate and adaptive-rate setting of the frame that opens it.
        /// </summary>
        RtpEncodingSettings GetEncodingSettings()
        {
            return new RtpEncodingSettings
            {
                RtspPort = RtspPort,
                EncodeVideo = true,
                VideoWidth = HActive,
                VideoHeight = VActive,
                VideoBitRate = nextEncodeFrameBitRate,
                AutoBitrateAdjust = nextAdaptiveRateControlSetting
            };
        }
    }
}
