/*
 * Models a GET_PARAMETER request that may carry a session identifier. Parse lets the base request
 * read the common fields first, then rescans every line for a Session header. Generate appends
 * that header to the base text only when a session is set.
 */
using System;
using System.Text;
using System.IO;

namespace ValreTro.Net.Rtsp.Request
{
    public class RtspGetParameterRequest : RtspRequest
    {
        #region Properties

        public string SessionId { get; set; }

        #region Implementation of RtspMessage

        public override RtspAction Action
        {
            get { return RtspAction.GET_PARAMETER; }
        }
        #endregion


        #endregion

        #region Constructors


        public RtspGetParameterRequest()
            : base()
        {
            // Null means no session, which makes Generate leave the Session header out.
            SessionId = null;
        }

        #endregion

        #region Parsing

        public override void Parse(string requestString)
        {
            // call the base class
            base.Parse(requestString);

            // go line-by-line
            StringReader r = new StringReader(requestString);
            string line = r.ReadLine();
            while (line != null)
            {
                // Only lines with a colon after the first character are treated as headers. The
                // name is the text before the first colon, so a value may itself contain colons.
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string lineType = line.Substring(0, colon);
                    string lineData = (line.Substring(colon + 1, (line.Length - (colon + 1)))).Trim();

                    // Header names match regardless of letter case, but the name is not trimmed,
                    // so a space before the colon stops a match.
                    switch (lineType.ToLower())
                    {
                        case "session":
                            try
                            {
                                // For example, "Session: 12345678" gives SessionId "12345678"; if
                                // the header appears twice, the last one wins.
                                SessionId = lineData;
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid session ID value.", "Session", e);
                            }
                            break;
                    }
                }

                // read the next line
                line = r.ReadLine();
            }
        }
        #endregion

        #region Generate

        public override string Generate()
        {
 
            // create the request string using the base class
            StringBuilder request = new StringBuilder(base.Generate());
                        
            // add the extended info
            if (SessionId != null)
                request.AppendFormat("Session: {0}" + Environment.NewLine, SessionId);

            // all done
            return request.ToString();
        }

        #endregion
    }
}
