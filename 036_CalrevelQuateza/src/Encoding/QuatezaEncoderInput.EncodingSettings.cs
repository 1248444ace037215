using ValreTro.Encode;

namespace Calrevel.Quateza.Encoding
{
    public partial class QuatezaEncoderInput
    {
        /// <summary>
        /// The settings a new encode session starts with: the session's size on the RTSP port,
        /// video only, at the bitrate and adaptive-rate setting of the frame that opens it. When
        /// meeting traffic is encrypted, the stream is encrypted with the RTP options' master key.
        /// </summary>
        RtpEncodingSettings GetEncodingSettings()
        {
            var encryption = _rtpOptions.RtpEncryption;
            var settings = encryption.Encrypt
                ? new SrtpEncodingSettings
                {
                    MasterKey = encryption.MasterKey,
                    MasterSalt = encryption.MasterSalt,
                    RocTransmissionRate = encryption.RocTransmissionRate
                }
                : new RtpEncodingSettings();

            settings.RtspPort = RtspPort;
            settings.EncodeVideo = true;
            settings.VideoWidth = HActive;
            settings.VideoHeight = VActive;
            settings.VideoBitRate = nextEncodeFrameBitRate;
            settings.AutoBitrateAdjust = nextAdaptiveRateControlSetting;
            return settings;
        }
    }
}
