/*
 * Holds the fields every RTSP response shares and converts them to and from text, plus a helper
 * that builds a digest challenge. Parse reads the status line, then the CSeq, Date and
 * WWW-Authenticate headers, storing any challenge in DigestAuth or BasicAuth. Subclasses call
 * Parse first and then rescan the same text for their own headers. Generate writes the status
 * line, CSeq, an optional WWW-Authenticate challenge and Date, and subclasses append their headers
 * after this text.
 */
using System;
using System.Text;
using System.Net.Sockets;
using ValreTro.Net.Rtsp.Request;
using System.IO;
using System.Linq;

namespace ValreTro.Net.Rtsp.Response
{

    /// <summary>
    /// Builds the value of a digest WWW-Authenticate header; Challenge gives an instance with a
    /// fresh nonce, and Reset can renew it.
    /// </summary>
    public class WWWAuthenticateChallengeDigest
    {
        public string Nonce { get; set; }
        public bool Stale { get; set; }

        public WWWAuthenticateChallengeDigest() {  }

        public static WWWAuthenticateChallengeDigest Challenge()
        {
            WWWAuthenticateChallengeDigest digest = new WWWAuthenticateChallengeDigest();

            digest.Reset();

            return digest;
        }

        public void Reset()
        {
            // 64 bytes from the cryptographic random generator are hashed with MD5 to 16 bytes.
            // BitConverter's hex output, with the dashes removed, gives a 32-character uppercase
            // nonce.
            byte[] bit = new byte[64];
            using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
                random.GetBytes(bit);
            byte[] nonceMd5 = System.Security.Cryptography.MD5.Create().ComputeHash(bit);
            string _nonce = BitConverter.ToString(nonceMd5).Replace("-", string.Empty);

            Nonce = _nonce;
            // Every call to Reset sets Stale, so the header produced next reports stale=True.
            Stale = true;
        }

        public string Generate()
        {
            StringBuilder response = new StringBuilder();
            // The bool is formatted by ToString, so it appears as True or False.
            response.AppendFormat("Digest realm=\"TheGreatCalrevelRealm\", nonce=\"{0}\", stale={1}", Nonce, Stale);

            return response.ToString();
        }
    }


    public class RtspResponse 
    {
        #region Properties

        public RtspBasicAuth BasicAuth { get; set; }
        public RtspDigestAuth DigestAuth { get; set; }

        public WWWAuthenticateChallengeDigest AuthenticateChallengeDigest { get; set; }

        public virtual RtspAction Action
        {
            get { return RtspAction.GET_PARAMETER; }
        }

        public string RtspVersion { get; private set; }

        private int responseCode = 0;
        public int ResponseCode
        {
            get { return responseCode; }
            // Setting the code also sets ResponseStatus from RtspHelper's table, so the status
            // text follows the code. The reason text in a parsed status line is never read.
            set { responseCode = value; ResponseStatus = RtspHelper.GetStatusCodeMessage(value); }
        }

        public string ResponseStatus { get; private set; }

        public int SequenceID { get; set; }

        public DateTime Date { get; set; }

        public virtual int ContentLength
        {
            get { return 0; }
        }

        #endregion

        #region Constructors

        public RtspResponse()
        {
            RtspVersion = "RTSP/1.0";
            ResponseCode = -1;
            // This runs after ResponseCode = -1 has set a status through the helper, and replaces
            // that status with null.
            ResponseStatus = null;
            SequenceID = 0;
            // Date is local time here; Generate converts it to UTC before writing it.
            Date = DateTime.Now;
        }

        #endregion

        #region Parsing

        public virtual void Parse(string responseString)
        {


            // go line-by-line
            StringReader r = new StringReader(responseString);
            string line = r.ReadLine();

            // An empty first line, or one with fewer than two space-separated parts, leaves all
            // fields at their defaults.
            if (string.IsNullOrEmpty(line))
                return;

            string[] statusLine = line.Split(' ');

            if (statusLine == null || (statusLine != null && statusLine.Length < 2))
                return;

            RtspVersion = statusLine[0];
            // "RTSP/1.0 200 OK" gives version "RTSP/1.0" and code 200. A non-numeric code makes
            // int.Parse throw, and that exception is not wrapped in an RtspParserException.
            ResponseCode = int.Parse(statusLine[1]);

            line = r.ReadLine();
            while (line != null)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string lineType = line.Substring(0, colon);
                    string lineData = (line.Substring(colon + 1, (line.Length - (colon + 1)))).Trim();

                    switch (lineType.ToLower())
                    {
                        case "cseq":
                            try
                            {
                                SequenceID = int.Parse(lineData);
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid sequence ID value.", "CSeq", e);
                            }
                            break;
                        case "date":
                            try
                            {
                                // Parsed dates are stored as UTC.
                                Date = DateTime.Parse(lineData).ToUniversalTime();
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid date value.", "Date", e);
                            }
                            break;
                        case "www-authenticate":
                            {
                                ParseAuth(lineData);
                            }
                            break;
                    }
                }

                // read the next line
                line = r.ReadLine();
            }
        }

        private void ParseAuth(string authString)
        {
            // The scheme check ignores case. Digest parameters are split on ',' and matched by
            // their lowercase names, with quotes stripped: "Digest realm="r", nonce="n",
            // stale=FALSE" gives Realm r, Nonce n and Stale false.
            if(authString.ToUpper().StartsWith("DIGEST"))
	        {
                // An existing DigestAuth is reused, so several digest headers fill in the same
                // object.
                if(DigestAuth == null)
                    DigestAuth = new RtspDigestAuth();

                authString = authString.Replace("Digest", "").Trim();
                string[] parameters = authString.Split(',');
                foreach (var parameter in parameters)
                {
                    var trimmedParameter = parameter.Trim();
                    if(trimmedParameter.StartsWith("realm="))
                    {
                        DigestAuth.Realm = trimmedParameter.Substring(trimmedParameter.IndexOf('=') + 1).Replace("\"", "");
                    }
                    if(trimmedParameter.StartsWith("nonce="))
                    {
                        DigestAuth.Nonce = trimmedParameter.Substring(trimmedParameter.IndexOf('=') + 1).Replace("\"", "");   
                    }
                    if(trimmedParameter.StartsWith("stale="))
                    {
                        // "TRUE" in any letter case counts as stale; any other text gives false.
                        DigestAuth.Stale = (trimmedParameter.Split('=')[1].Replace("\"", "").ToUpper() == "TRUE") ? true : false;
                    }
                }                
	        }
            else
            {
                // The Basic value is uppercased before splitting on '=', so realm="Media" stores
                // the realm as MEDIA. With no '=', BasicAuth is left unchanged.
                authString = authString.ToUpper().Replace("BASIC", "").Trim();
                string[] realmParts = authString.Split('=');

                if(realmParts.Count() > 1)
                {
                    BasicAuth = new RtspBasicAuth()
                    {
                        Realm = realmParts[1].Replace("\"", "")
                    };
                }
            }
        }
        #endregion

        #region Generate

        public virtual string Generate()
        {
            StringBuilder response = new StringBuilder();
            response.AppendFormat("{0} {1} {2}" + Environment.NewLine, RtspVersion, ResponseCode, ResponseStatus);
            response.AppendFormat("CSeq: {0}" + Environment.NewLine, SequenceID);

            // The challenge line sits between CSeq and Date only when a challenge object is set.
            if (AuthenticateChallengeDigest != null)
            {
                response.AppendFormat("WWW-Authenticate: {0}" + Environment.NewLine, AuthenticateChallengeDigest.Generate());
            }
            // "R" gives the RFC 1123 form, written in UTC.
            response.AppendFormat("Date: {0}" + Environment.NewLine, Date.ToUniversalTime().ToString("R"));
                        
            return response.ToString();
        }

        #endregion
    }
}
