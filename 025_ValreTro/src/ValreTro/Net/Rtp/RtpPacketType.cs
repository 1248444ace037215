namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// The payload format of an RTP stream. The decoder side (RtpPacketFactory) and the encoder
    /// side (034) name the formats differently; each pair of names has one value.
    /// </summary>
    public enum RtpPacketType
    {
        Unknown = 0,

        /// <summary>H.264 video (RFC 6184), "H264".</summary>
        H264Video = 1,
        H264 = H264Video,

        /// <summary>AAC in "mpeg4-generic" with mode=AAC-hbr (RFC 3640).</summary>
        AudioAACHbr = 2,
        AAC_HBR = AudioAACHbr,

        /// <summary>G.711 mu-law, "PCMU" (RFC 3551).</summary>
        AudioPCMUlaw = 3,
        PCMU = AudioPCMUlaw,

        /// <summary>MP3 ADUs, "mpa-robust" (RFC 5219).</summary>
        AudioMP3 = 4,
        MPA_ROBUST = AudioMP3,

        /// <summary>MPEG-1/2 audio, "MPA" (RFC 2250).</summary>
        AudioMpeg1Or2Layer3 = 5,
        MPA = AudioMpeg1Or2Layer3
    }
}
