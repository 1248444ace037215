using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValreTro.Net.Sdp
{
    /// <summary>
    /// An SDP document (RFC 4566): the session part and its media sections, read from and written
    /// to the text carried in a DESCRIBE reply. Lines other than v, o, s, c, t, m and a are
    /// skipped when reading; a media section of another type than video or audio is skipped whole.
    /// </summary>
    public class SessionDescriptionProtocol
    {
        public SessionDescriptionProtocol()
        {
            MediaDescriptions = new List<MediaDescription>();
        }

        /// <summary>
        /// Null until a session line has been read or set.
        /// </summary>
        public SessionDescription SessionDescription { get; set; }

        public List<MediaDescription> MediaDescriptions { get; set; }

        #region Parsing

        public void Parse(string sdp)
        {
            MediaDescription media = null;
            bool inMedia = false;

            StringReader reader = new StringReader(sdp ?? string.Empty);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length < 2 || line[1] != '=')
                {
                    continue;
                }
                string value = line.Substring(2).Trim();

                switch (line[0])
                {
                    case 'v':
                    case 's':
                    case 'o':
                        if (inMedia)
                        {
                            break;
                        }
                        if (SessionDescription == null)
                        {
                            SessionDescription = new SessionDescription();
                        }
                        if (line[0] == 's')
                        {
                            SessionDescription.SessionName = value;
                        }
                        else if (line[0] == 'o')
                        {
                            // <username> <sess-id> <sess-version> IN <addrtype> <address>
                            string[] origin = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (origin.Length >= 6)
                            {
                                SessionDescription.AddressType = GetAddressType(origin[4]);
                                SessionDescription.OriginAddress = origin[5];
                            }
                        }
                        break;
                    case 'c':
                        {
                            // IN <addrtype> <address>[/<ttl>[/<count>]]; a media-level line is
                            // used only when the session has none.
                            string[] connection = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (connection.Length < 3)
                            {
                                break;
                            }
                            if (SessionDescription == null)
                            {
                                SessionDescription = new SessionDescription();
                            }
                            if (!inMedia || SessionDescription.ConnectionAddress == null)
                            {
                                SessionDescription.ConnectionAddressType = GetAddressType(connection[1]);
                                SessionDescription.ConnectionAddress = connection[2].Split('/')[0];
                            }
                        }
                        break;
                    case 'm':
                        {
                            // <media> <port>[/<count>] <proto> <fmt> ...
                            inMedia = true;
                            media = null;
                            string[] fields = value.Split(new char[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                            MediaType mediaType;
                            if (fields.Length < 3 || !TryGetMediaType(fields[0], out mediaType))
                            {
                                break;
                            }
                            int port;
                            int.TryParse(fields[1].Split('/')[0], out port);
                            media = new MediaDescription
                            {
                                MediaType = mediaType,
                                MediaPort = port,
                                TransportProtocol = GetTransportProtocol(fields[2]),
                                MediaFormatDescription = fields.Length > 3 ? fields[3].Trim() : string.Empty
                            };
                            MediaDescriptions.Add(media);
                        }
                        break;
                    case 'a':
                        if (media != null)
                        {
                            // a=<name>:<value> or a=<flag>; the first line of a name is kept.
                            int colon = value.IndexOf(':');
                            string name = colon < 0 ? value : value.Substring(0, colon);
                            if (!media.Attributes.ContainsKey(name))
                            {
                                media.Attributes.Add(name, colon < 0 ? string.Empty : value.Substring(colon + 1).Trim());
                            }
                        }
                        break;
                }
            }
        }

        private static AddressType GetAddressType(string addressType)
        {
            return addressType.ToUpperInvariant() == "IP6" ? AddressType.IPv6 : AddressType.IPv4;
        }

        private static bool TryGetMediaType(string media, out MediaType mediaType)
        {
            switch (media.ToLowerInvariant())
            {
                case "video": mediaType = MediaType.Video; return true;
                case "audio": mediaType = MediaType.Audio; return true;
                default: mediaType = MediaType.Video; return false;
            }
        }

        /// <summary>
        /// A protocol other than the three known ones is taken as RTP/AVP.
        /// </summary>
        private static TransportProtocol GetTransportProtocol(string protocol)
        {
            switch (protocol.ToUpperInvariant())
            {
                case "RTP/SAVP": return TransportProtocol.RTP_SAVP;
                case "UDP": return TransportProtocol.UDP;
                default: return TransportProtocol.RTP_AVP;
            }
        }

        #endregion

        #region Generate

        /// <summary>
        /// Writes the document with CRLF line ends, session lines first (v, o, s, c, t), then each
        /// media section.
        /// </summary>
        public string Generate()
        {
            StringBuilder sdp = new StringBuilder();
            sdp.Append("v=0\r\n");
            if (SessionDescription != null)
            {
                sdp.AppendFormat("o=- 0 0 IN {0} {1}\r\n", GetString(SessionDescription.AddressType), SessionDescription.OriginAddress);
                sdp.AppendFormat("s={0}\r\n", string.IsNullOrEmpty(SessionDescription.SessionName) ? " " : SessionDescription.SessionName);
                if (SessionDescription.ConnectionAddress != null)
                {
                    sdp.AppendFormat("c=IN {0} {1}\r\n", GetString(SessionDescription.ConnectionAddressType), SessionDescription.ConnectionAddress);
                }
            }
            sdp.Append("t=0 0\r\n");

            foreach (MediaDescription media in MediaDescriptions)
            {
                sdp.AppendFormat("m={0} {1} {2} {3}\r\n",
                    media.MediaType == MediaType.Audio ? "audio" : "video",
                    media.MediaPort,
                    GetString(media.TransportProtocol),
                    media.MediaFormatDescription);
                if (media.Attributes != null)
                {
                    foreach (KeyValuePair<string, string> attribute in media.Attributes)
                    {
                        if (string.IsNullOrEmpty(attribute.Value))
                            sdp.AppendFormat("a={0}\r\n", attribute.Key);
                        else
                            sdp.AppendFormat("a={0}:{1}\r\n", attribute.Key, attribute.Value);
                    }
                }
            }
            return sdp.ToString();
        }

        private static string GetString(AddressType addressType)
        {
            return addressType == AddressType.IPv6 ? "IP6" : "IP4";
        }

        private static string GetString(TransportProtocol transportProtocol)
        {
            switch (transportProtocol)
            {
                case TransportProtocol.RTP_SAVP: return "RTP/SAVP";
                case TransportProtocol.UDP: return "udp";
                default: return "RTP/AVP";
            }
        }

        #endregion
    }
}
