using System;
using System.Collections.Generic;

namespace ValreTro.Net.Sdp
{
    /// <summary>
    /// One media section of an SDP document: the "m=" line and the "a=" attributes under it. The
    /// encoding name, clock rate and format parameters are read from the "rtpmap" and "fmtp"
    /// attributes.
    /// </summary>
    public class MediaDescription
    {
        public MediaDescription()
        {
            Attributes = new Dictionary<string, string>();
        }

        public MediaType MediaType { get; set; }

        public int MediaPort { get; set; }

        public TransportProtocol TransportProtocol { get; set; }

        /// <summary>
        /// The format list of the "m=" line, e.g. "96".
        /// </summary>
        public string MediaFormatDescription { get; set; }

        /// <summary>
        /// Attribute name to value ("rtpmap" to "96 H264/90000"); a flag attribute has an empty
        /// value.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; }

        /// <summary>
        /// Encoding name of "a=rtpmap:96 H264/90000", here "H264"; empty without rtpmap.
        /// </summary>
        public string MediaEncodingName
        {
            get
            {
                string[] encoding = RtpMapEncoding();
                return encoding.Length > 0 ? encoding[0].Trim() : string.Empty;
            }
        }

        /// <summary>
        /// Clock rate of "a=rtpmap:96 H264/90000", here 90000; 0 without rtpmap.
        /// </summary>
        public int MediaClockRate
        {
            get
            {
                string[] encoding = RtpMapEncoding();
                int clockRate;
                return encoding.Length > 1 && int.TryParse(encoding[1].Trim(), out clockRate) ? clockRate : 0;
            }
        }

        /// <summary>
        /// The name=value pairs of "a=fmtp:96 name=value; name=value", names without regard to
        /// case; a value may hold '=' (base64).
        /// </summary>
        public Dictionary<string, string> MimeFormatParameters
        {
            get
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string fmtp;
                if (Attributes == null || !Attributes.TryGetValue("fmtp", out fmtp) || fmtp == null)
                {
                    return parameters;
                }
                int space = fmtp.IndexOf(' ');
                foreach (string parameter in fmtp.Substring(space + 1).Split(';'))
                {
                    int equals = parameter.IndexOf('=');
                    if (equals > 0)
                    {
                        parameters[parameter.Substring(0, equals).Trim()] = parameter.Substring(equals + 1).Trim();
                    }
                }
                return parameters;
            }
        }

        private string[] RtpMapEncoding()
        {
            string rtpmap;
            if (Attributes == null || !Attributes.TryGetValue("rtpmap", out rtpmap) || rtpmap == null)
            {
                return new string[0];
            }
            return rtpmap.Substring(rtpmap.IndexOf(' ') + 1).Split('/');
        }
    }
}
