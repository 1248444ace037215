using ValreTro.Net.Sdp;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// G.711 mu-law ("PCMU", RFC 3551; static payload type 0, 8 kHz mono).
    /// </summary>
    public class RtpPacketMediaFormatParametersPCMULawAudio : RtpPacketMediaFormatParameters
    {
        const int payloadType = 0;

        /// <summary>
        /// Parameters of a received stream.
        /// </summary>
        public RtpPacketMediaFormatParametersPCMULawAudio(MediaDescription mediaDescription)
            : base(mediaDescription, RtpPacketType.AudioPCMUlaw)
        {
        }

        /// <summary>
        /// Parameters of the stream this program sends on the given port.
        /// </summary>
        public RtpPacketMediaFormatParametersPCMULawAudio(int port)
            : base(null, RtpPacketType.AudioPCMUlaw)
        {
            Channels = 1;
            SamplingFrequency = 8000;
            AudioBitRate = 64000;
            BitsPerSample = 16;
            CaptureSize = 160 * 2; // 20 ms of 16-bit samples, one packet of 160 mu-law bytes

            MediaDescription = CreateAudioMediaDescription(port, payloadType, "PCMU/8000", null);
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
