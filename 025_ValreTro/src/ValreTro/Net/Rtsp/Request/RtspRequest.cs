/*
 * Base for RTSP requests: parses a request's text into URI, channel index, media flags, CSeq and
 * credentials, and writes the request line and common headers back out. CreateParse picks the
 * subclass from the method word and calls its Parse, which subclasses extend with further headers
 * after this base pass. The URI is expected as three slash-separated parts whose last part is a
 * numeric channel, optionally followed by a query string of a, v and u flags. Generate adds an
 * Authorization header built from UserName and Password. It is either Basic or a Digest response
 * without qop, computed with the request's own Action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ValreTro.Net.Rtsp.Response;
using ValreTro.Net.Sdp;
using System.Net;
using System.Security.Cryptography;

namespace ValreTro.Net.Rtsp.Request
{
    public abstract class RtspRequest
    {
        /// <summary>
        /// Stays -1 until a channel number has been parsed from the URI.
        /// </summary>
        private int sourceIndex = -1;
        private bool videoOn = true, audioOn = true;

        /// <summary>
        /// One MD5 instance per request, reused by every Encode call.
        /// </summary>
        private readonly MD5 md5 = MD5.Create();

        /// <summary>
        /// Defaults to an invalid, non-unicast request with no URI, version RTSP/1.0 and CSeq 0.
        /// </summary>
        public RtspRequest()
        {
            ValidRequest = false;
            Unicast = false;
            Uri = null;
            RtspVersion = "RTSP/1.0";
            SequenceId = 0;
        }

        private Dictionary<string, string> queryStringItems;
        public string UserName;
        public string Password;
        public RtspBasicAuth BasicAuth;
        public RtspDigestAuth DigestAuth;
        /// <summary>
        /// Subclasses override this; it drives both the request line in Generate and the method
        /// part of the digest.
        /// </summary>
        public virtual RtspAction Action
        {
            get { return RtspAction.GET_PARAMETER; }
        }

        #region Properties

        public string Uri { get; set; }
        
        public IPEndPoint RemoteEndPoint { get; set; }

        public bool VideoOn
        {
            get { return videoOn; }
        }

        public bool AudioOn
        {
            get { return audioOn; }
        }

        public bool Unicast { get; private set; }

        public bool ValidRequest { get; private set; }

        public int SourceIndex
        {
            get { return sourceIndex; }
        }

        /// <summary>
        /// Example: "a=0&amp;v=1&amp;u=1" turns audio off, video on and Unicast on; any value other
        /// than "1" means off, and keys ignore case.
        /// </summary>
        private bool CheckQueryStrings(string querystring)
        {
            bool validQueryString = false;
            if (string.IsNullOrEmpty(querystring))
            {
                return validQueryString;
            }

            string[] querystrings = querystring.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var qs in querystrings)
            {
                string[] element = qs.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // A part without exactly one non-empty key and value ends the scan with false, yet
                // flags set by earlier parts stay changed.
                if (element.Count() != 2)
                {
                    return validQueryString;
                }

                if (element[0].ToUpper() == "A")
                {
                    audioOn = element[1] == "1";
                    validQueryString = true;
                }
                if (element[0].ToUpper() == "V")
                {
                    videoOn = element[1] == "1";
                    validQueryString = true;
                }
                if (element[0].ToUpper() == "U")
                {
                    Unicast = element[1] == "1";
                    validQueryString = true;
                }
            }

            // True only if every part was well-formed and at least one of a, v or u was seen;
            // unknown keys are ignored.
            return validQueryString;
        }

        private bool ParseChannelIndexAndQueryStrings()
        {
            // SourceIndex is reset so a failed parse doesn't keep an earlier channel.
            sourceIndex = -1;

            if (queryStringItems == null)
            {
                queryStringItems = new Dictionary<string, string>();
            }
            queryStringItems.Clear();

            if (string.IsNullOrEmpty(Uri))
            {
                return false;
            }

            string[] elements = Uri.Split(new char[]{'/'}, StringSplitOptions.RemoveEmptyEntries);
            if (elements == null || elements.Count() != 3)
            {
                return false;
            }

            // Parse strips the query string before calling here, so on that path only the channel
            // part remains.
            string[] channelAndQs = elements[2].Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
            string channel = channelAndQs[0];
            if (channelAndQs.Count() < 1 || channelAndQs.Count() > 2)
            {
                return false;
            }

            // check channel and query strings are valid
            if (channelAndQs.Count() == 2 && !CheckQueryStrings(channelAndQs[1]))
            {
                return false;
            }

            // A non-numeric channel leaves SourceIndex at 0, TryParse's failure value, and the
            // request invalid.
            if (!int.TryParse(channel, out sourceIndex))
            {
                return false;
            }

            return true;
        }

        public string RtspVersion { get; private set; }

        public int SequenceId { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Expects the request line as method, URI and version separated by single spaces. The
        /// query string sets the flags and is removed from Uri before the channel is parsed.
        /// Whether that query string was valid doesn't affect ValidRequest.
        /// </summary>
        public virtual void Parse(string requestString)
        {
            StringReader reader = new StringReader(requestString);
            string line = reader.ReadLine();
            string[] elements = line.Split(new char[] { ' ' });

            Uri = elements[1];
            if (Uri.IndexOf('?') > -1)
            {
                string queryString = Uri.Substring(Uri.IndexOf('?') + 1, Uri.Length - Uri.IndexOf('?') - 1);

                // save uri without querystring
                Uri = Uri.Substring(0, Uri.IndexOf('?'));

                CheckQueryStrings(queryString);
            }

            RtspVersion = elements[2];
            ValidRequest = ParseChannelIndexAndQueryStrings();

            line = reader.ReadLine();
            while (line != null)
            {
                // Headers split at the first colon; lines without one or starting with one are
                // skipped, and the request line's key never matches a case below.
                int delimeterIndex = line.IndexOf(':');
                if (delimeterIndex > 0)  // must greate than 0
                {
                    string key = line.Substring(0, delimeterIndex);
                    string value = line.Substring(delimeterIndex + 1, line.Length - (delimeterIndex + 1)).Trim();

                    switch (key.ToLower())
                    {
                        case "cseq":
                            try
                            {
                                SequenceId = Int32.Parse(value);
                            }
                            catch (Exception exception)
                            {
                                // A non-numeric CSeq surfaces as RtspParserException naming the
                                // CSeq header, with the parse error as inner exception.
                                throw new RtspParserException("Invalid sequence ID value.", "CSeq", exception);
                            }
                            break;
                        case "authorization":
                            // Any scheme not starting with "digest" (ignoring case) is treated as
                            // Basic; only the latest Authorization header's kind is kept.
                            if (value.ToLower().StartsWith("digest"))
                            {
                                DigestAuth = RtspDigestAuth.FromString(value);
                                BasicAuth = null;
                            }
                            else
                            {
                                BasicAuth = RtspBasicAuth.FromString(value);
                                DigestAuth = null;
                            }
                            break;
                    }
                }
                
                line = reader.ReadLine();
            }
        }

        public virtual string Generate()
        {
            StringBuilder sb = new StringBuilder();

            // Action, Uri and version form the request line; headers follow with
            // Environment.NewLine endings and no closing blank line.
            sb.AppendFormat("{0} {1} {2}" + Environment.NewLine, RtspHelper.GetStringFromRtspAction(Action), Uri, RtspVersion);
            sb.AppendFormat("CSeq: {0}" + Environment.NewLine, SequenceId);
            if (DigestAuth != null)
            {
                // Digest wins when both auth objects are set; realm and nonce come from DigestAuth
                // while the user and password come from the fields.
                string response = DigestResponse(UserName, DigestAuth.Realm, Password, DigestAuth.Nonce, Uri);

                sb.AppendFormat("Authorization: Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"" + Environment.NewLine,
                    UserName, DigestAuth.Realm, DigestAuth.Nonce, Uri,
                    response);
            }
            else if (BasicAuth != null)
            {
                // Basic credentials are rebuilt from UserName and Password as Base64 of UTF-8
                // "user:password", not taken from BasicAuth.
                sb.AppendFormat("Authorization: Basic {0}" + Environment.NewLine, Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
            }

            return sb.ToString();
        }

        public static RtspRequest CreateParse(string requestString)
        {
            RtspRequest rtspRequest = null;

            // Surrounding whitespace is trimmed so the method word sits at the start; an
            // unrecognised method returns null without parsing.
            requestString = requestString.Trim();

            if (requestString.StartsWith("OPTIONS"))
            {
                rtspRequest = new RtspOptionsRequest();
            }
            else if (requestString.StartsWith("DESCRIBE"))
            {
                rtspRequest = new RtspDescribeRequest();
            }
            else if (requestString.StartsWith("SETUP"))
            {
                rtspRequest = new RtspSetupRequest();
            }
            else if (requestString.StartsWith("GET_PARAMETER"))
            {
                rtspRequest = new RtspGetParameterRequest();
            }
            else if (requestString.StartsWith("PLAY"))
            {
                rtspRequest = new RtspPlayRequest();
            }
            else if (requestString.StartsWith("PAUSE"))
            {
                rtspRequest = new RtspPauseRequest();
            }
            else if (requestString.StartsWith("TEARDOWN"))
            {
                rtspRequest = new RtspTeardownRequest();
            }
            
            // parse request
            if (rtspRequest != null)
            {
                rtspRequest.Parse(requestString);
            }

            return rtspRequest;
        }

        #endregion

        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa385335(v=vs.85).aspx

        /*
         * In reply to the challenge in the Digest-WWW-Authenticate header field, the client responds with an Authorization header field containing 
         * at least the username, realm, nonce, uri, and response parameters.
         * 
         * The client optionally can add the opaque, algorithm, digest-uri, messageqop, nonce-count, and client-nonce parameters.
         * The client should select a quality of protection (qop) option if the realm offers one in its digest-challenge.
         * 
         * The Protected Client calculates the Authorization:digest response per RFC 2617 as follows: 
         * I.  A1 = username ":" realm ":" password
         * II.  A2 = method ":" uri
         * III.  response = MD5(MD5(A1):nonce:MD5(A2))
         * 
         * Let:
         * H(d) = MD5 Hash of d
         * d1:  = d2 is the ASCII concatenation of all of d1, ":", and d2 
         * d^  = d' is the ASCII concatenation of all of d and 'quote' characters (").
         * 
         * Protected Client calculates the Authorization:digest response per RFC 2617, with the quality of protection qop="auth" as follows:
         * A1 = username:realm:password 
         * A2 = method:digest-uri-value 
         * response-digest = H( H(A1):nonce:nonce-count:cnonce:qop:H(A2) )  
         */
        /// <summary>
        /// The digest response for this request's method without qop (RFC 2617):
        /// MD5(MD5(user:realm:password):nonce:MD5(method:uri)).
        /// </summary>
        internal string DigestResponse(string userName, string realm, string password, string nonce, string uri)
        {
            // Both inner hashes are 32-character hex strings, joined around the nonce with colons
            // before the final hash.
            string first = Encode(string.Format("{0}:{1}:{2}", userName, realm, password));
            string second = Encode(string.Format("{0}:{1}", RtspHelper.GetStringFromRtspAction(Action), uri));
            return Encode(string.Format("{0}:{1}:{2}", first, nonce, second));
        }

        public string Encode(string stringToEncode)
        {
            if (stringToEncode != null)
            {
                // Encoding.ASCII turns non-ASCII characters into '?' before hashing; null input
                // returns null.
                return (ConvertToHexString(md5.ComputeHash(Encoding.ASCII.GetBytes(stringToEncode))));
            }
            return null;
        }

        private static string ConvertToHexString(IEnumerable<byte> hash)
        {
            var result = new StringBuilder();
            foreach (byte b in hash)
            {
                // Two lowercase hex digits per byte, so a 16-byte MD5 hash gives 32 characters.
                result.AppendFormat("{0:x2}", b);
            }
            return result.ToString();
        }
    }
}
