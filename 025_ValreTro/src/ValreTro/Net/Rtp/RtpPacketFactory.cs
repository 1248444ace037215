/*
 * Maps an SDP media description to an RTP packet type and its format parameters, then builds
 * packets of that type from received bytes or with no data. GetPacketType compares the encoding
 * name in lower case against a fixed set of names. For mpeg4-generic audio it also requires the
 * mode parameter to be aac-hbr. GetPacketMediaFormatParameters reuses that mapping, and its result
 * is what the AAC branch of CreateRtpPacket expects. Anything unmatched yields Unknown or null.
 */
using System;
using ValreTro.Net.Sdp;

namespace ValreTro.Net.Rtp
{
    public class RtpPacketFactory
    {
        const string mpeg4generic = "mpeg4-generic";
        const string h264 = "h264";
        const string pcmu = "pcmu";
        const string aachbr = "aac-hbr";
        const string mp3 = "mpa-robust";
	const string mpeg1Or2 = "mpa";


        public static RtpPacketType GetPacketType(MediaDescription mediaDescription)
        {
            if (mediaDescription == null)
            {
                return RtpPacketType.Unknown;
            }

            // Names are matched exactly after lowercasing, so "mpa" and "mpa-robust" never
            // overlap.
            string text = mediaDescription.MediaEncodingName;

            if (mediaDescription.MediaType == MediaType.Video)
            {
                // Video is only recognised as H.264; any other video encoding falls through to
                // Unknown.
                if (text.ToLower() == h264)
                {
                    return RtpPacketType.H264Video;
                }
            }
            else if (mediaDescription.MediaType == MediaType.Audio)
            {
                // mpeg4-generic with any mode other than aac-hbr ends as Unknown.
                if (text.ToLower() == mpeg4generic)
                {
                    string mode = mediaDescription.MimeFormatParameters["mode"];
                    if (mode.ToLower() == aachbr)
                    {
                        return RtpPacketType.AudioAACHbr;
                    }
                }
                else if (text.ToLower() == pcmu)
                {
                    return RtpPacketType.AudioPCMUlaw;
                }
                else if (text.ToLower() == mp3)
                {
                    return RtpPacketType.AudioMP3;
                }
                else if (text.ToLower() == mpeg1Or2)
                {
                    return RtpPacketType.AudioMpeg1Or2Layer3;
                }
            }

            return RtpPacketType.Unknown;
        }

        public static RtpPacketMediaFormatParameters GetPacketMediaFormatParameters(MediaDescription mediaDescription)
        {
            if (mediaDescription == null)
            {
                return null;
            }

            // Only AAC-hbr, PCMU and MPEG-1/2 layer 3 audio get parameter objects; H.264 and
            // mpa-robust get null.
            switch (GetPacketType(mediaDescription))
            {
                case RtpPacketType.AudioAACHbr:
                    return new RtpPacketMediaFormatParametersAACHbrAudio(mediaDescription);
                case RtpPacketType.AudioPCMUlaw:
                    return new RtpPacketMediaFormatParametersPCMULawAudio(mediaDescription);
                case RtpPacketType.AudioMpeg1Or2Layer3:
                    return new RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio(mediaDescription);
            }

            return null;
        }

        public static RtpPacket CreateRtpPacket(RtpPacketType rtpPacketType, byte [] data, int dataLength, RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters)
        {
            switch (rtpPacketType)
            {
               case RtpPacketType.H264Video:
                    return new RtpPacketH264Video(data, dataLength);
                case RtpPacketType.AudioAACHbr:
                    // The cast needs the AAC-hbr parameters from GetPacketMediaFormatParameters:
                    // another parameter subtype throws InvalidCastException, while null passes
                    // through.
                    return new RtpPacketAACHbrAudio(data, dataLength, (RtpPacketMediaFormatParametersAACHbrAudio)rtpPacketMediaFormatParameters);
                case RtpPacketType.AudioPCMUlaw:
                	return new RtpPacketPCMUAudio(data, dataLength);
                case RtpPacketType.AudioMP3:
                    return new RtpPacketMP3Audio(data, dataLength);
                case RtpPacketType.AudioMpeg1Or2Layer3:
			return new RtpPacketMpeg1Or2Layer3Audio(data, dataLength);
           }
 
            // Unknown packet types produce null rather than throwing.
            return null;
        }

        public static RtpPacket CreateRtpPacket(RtpPacketType rtpPacketType)
        {
            // Same mapping as above but through each type's parameterless constructor, so no
            // header is decoded.
            switch (rtpPacketType)
            {
                case RtpPacketType.H264Video:
                    return new RtpPacketH264Video();
                case RtpPacketType.AudioAACHbr:
                    return new RtpPacketAACHbrAudio();
                case RtpPacketType.AudioPCMUlaw:
                    return new RtpPacketPCMUAudio();
                case RtpPacketType.AudioMP3:
                    return new RtpPacketMP3Audio();
                case RtpPacketType.AudioMpeg1Or2Layer3:
                    return new RtpPacketMpeg1Or2Layer3Audio();
            }

            return null;
        }
    }
}
