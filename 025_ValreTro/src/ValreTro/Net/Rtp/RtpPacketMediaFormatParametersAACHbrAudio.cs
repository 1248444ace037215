using System;
using System.Globalization;
using ValreTro.Net.Sdp;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// AAC in "mpeg4-generic", mode AAC-hbr (RFC 3640 3.3.6): every AU header is a 13-bit AU size
    /// and a 3-bit index. The sending side captures AAC-LC, 48 kHz stereo.
    /// </summary>
    public class RtpPacketMediaFormatParametersAACHbrAudio : RtpPacketMediaFormatParameters
    {
        const int payloadType = 97;
        const int sampleRate = 48000;
        const int channels = 2;

        /// <summary>
        /// Parameters of a received stream, read from the "fmtp" line of its media description.
        /// </summary>
        public RtpPacketMediaFormatParametersAACHbrAudio(MediaDescription mediaDescription)
            : base(mediaDescription, RtpPacketType.AudioAACHbr)
        {
            SizeLength = (UInt16)GetFormatParameter(mediaDescription, "sizelength", 13);
            IndexLength = (UInt16)GetFormatParameter(mediaDescription, "indexlength", 3);
            IndexDeltaLength = (UInt16)GetFormatParameter(mediaDescription, "indexdeltalength", 3);

            string config;
            Config = mediaDescription.MimeFormatParameters.TryGetValue("config", out config) ? FromHex(config) : new byte[0];
            SamplingFrequency = mediaDescription.MediaClockRate;
        }

        /// <summary>
        /// Parameters of the stream this program sends on the given port.
        /// </summary>
        public RtpPacketMediaFormatParametersAACHbrAudio(int port)
            : base(null, RtpPacketType.AudioAACHbr)
        {
            SizeLength = 13;
            IndexLength = 3;
            IndexDeltaLength = 3;

            Channels = channels;
            SamplingFrequency = sampleRate;
            AudioBitRate = 128000;
            BitsPerSample = 16;
            CaptureSize = 1024 * channels * 2; // one AAC frame: 1024 samples per channel, 16 bits each

            // AudioSpecificConfig (ISO 14496-3 1.6.2.1): object type 2 (AAC LC), sampling
            // frequency index 3 (48000), channel configuration 2.
            Config = new byte[] { 0x11, 0x90 };

            MediaDescription = CreateAudioMediaDescription(port, payloadType,
                string.Format("mpeg4-generic/{0}/{1}", sampleRate, channels),
                string.Format("streamtype=5; profile-level-id=15; mode=AAC-hbr; config={0}; SizeLength={1}; IndexLength={2}; IndexDeltaLength={3}",
                              ToHex(Config), SizeLength, IndexLength, IndexDeltaLength));
        }

        public UInt16 SizeLength { get; private set; }

        public UInt16 IndexLength { get; private set; }

        public UInt16 IndexDeltaLength { get; private set; }

        /// <summary>
        /// The AudioSpecificConfig bytes ("config=" in the SDP).
        /// </summary>
        public byte[] Config { get; private set; }

        public int Channels { get; private set; }

        public int SamplingFrequency { get; private set; }

        public int AudioBitRate { get; private set; }

        public int BitsPerSample { get; private set; }

        /// <summary>
        /// Bytes of PCM the encoder takes per frame.
        /// </summary>
        public int CaptureSize { get; private set; }

        static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        static byte[] FromHex(string hex)
        {
            hex = hex.Trim();
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }
    }
}
