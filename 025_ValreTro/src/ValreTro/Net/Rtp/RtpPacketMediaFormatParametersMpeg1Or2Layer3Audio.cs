using ValreTro.Net.Sdp;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// MPEG-1/2 audio ("MPA", RFC 2250; static payload type 14, 90 kHz clock). The sending side
    /// captures 48 kHz stereo and encodes MP3.
    /// </summary>
    public class RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio : RtpPacketMediaFormatParameters
    {
        const int payloadType = 14;

        /// <summary>
        /// Parameters of a received stream.
        /// </summary>
        public RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio(MediaDescription mediaDescription)
            : base(mediaDescription, RtpPacketType.AudioMpeg1Or2Layer3)
        {
        }

        /// <summary>
        /// Parameters of the stream this program sends on the given port.
        /// </summary>
        public RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio(int port)
            : base(null, RtpPacketType.AudioMpeg1Or2Layer3)
        {
            Channels = 2;
            SamplingFrequency = 48000;
            AudioBitRate = 128000;
            BitsPerSample = 16;
            CaptureSize = 1152 * Channels * 2; // one MP3 frame: 1152 samples per channel, 16 bits each

            MediaDescription = CreateAudioMediaDescription(port, payloadType, "MPA/90000", null);
        }

        public int Channels { get; private set; }

        public int SamplingFrequency { get; private set; }

        public uint AudioBitRate { get; private set; }

        public int BitsPerSample { get; private set; }

        /// <summary>
        /// Bytes of PCM the encoder takes per frame.
        /// </summary>
        public int CaptureSize { get; private set; }
    }
}
