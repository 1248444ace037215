using ValreTro.Net.Sdp;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// The SDP media description of a stream together with its payload format. Formats that need
    /// more (AAC-hbr header sizes, audio capture settings) have subclasses.
    /// </summary>
    public class RtpPacketMediaFormatParameters
    {
        public RtpPacketMediaFormatParameters(MediaDescription mediaDescription, RtpPacketType rtpPacketType)
        {
            MediaDescription = mediaDescription;
            RtpPacketType = rtpPacketType;
        }

        public MediaDescription MediaDescription { get; protected set; }

        public RtpPacketType RtpPacketType { get; protected set; }

        /// <summary>
        /// Media description of an audio stream this program sends: "m=audio port RTP/AVP pt",
        /// "a=rtpmap:pt rtpmap" and, when given, "a=fmtp:pt fmtp".
        /// </summary>
        protected static MediaDescription CreateAudioMediaDescription(int port, int payloadType, string rtpmap, string fmtp)
        {
            var mediaDescription = new MediaDescription
            {
                MediaType = MediaType.Audio,
                MediaPort = port,
                TransportProtocol = TransportProtocol.RTP_AVP,
                MediaFormatDescription = payloadType.ToString()
            };
            mediaDescription.Attributes.Add("rtpmap", string.Format("{0} {1}", payloadType, rtpmap));
            if (!string.IsNullOrEmpty(fmtp))
            {
                mediaDescription.Attributes.Add("fmtp", string.Format("{0} {1}", payloadType, fmtp));
            }
            return mediaDescription;
        }

        /// <summary>
        /// Reads a whole-number format parameter ("sizelength=13"); the default when absent or
        /// not a number.
        /// </summary>
        protected static int GetFormatParameter(MediaDescription mediaDescription, string name, int defaultValue)
        {
            string text;
            int value;
            if (mediaDescription != null && mediaDescription.MimeFormatParameters.TryGetValue(name, out text) &&
                int.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}
