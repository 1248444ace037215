/*
 * Models the reply to a PAUSE request, carrying the session identifier and its timeout. Parse runs
 * the base response parser and then reads the Session header. Generate adds a Session header after
 * the base lines.
 */
using System;
using System.IO;
using System.Text;

namespace ValreTro.Net.Rtsp.Response
{
    public class RtspPauseResponse : RtspResponse
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.PAUSE; }
        }

        public string SessionId { get; set; }

        public int Timeout { get; set; }

        #endregion

        #region Constructors

        public RtspPauseResponse()
            : base()
        {
            SessionId = null;
            // This is the value kept when the Session header carries no timeout part.
            Timeout = 60;
        }

        #endregion

        #region Parsing

        public override void Parse(string responseString)
        {
            // call the base class
            base.Parse(responseString);

            // go line-by-line
            StringReader r = new StringReader(responseString);
            string line = r.ReadLine();
            while (line != null)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string lineType = line.Substring(0, colon);
                    string lineData = (line.Substring(colon + 1, (line.Length - (colon + 1)))).Trim();

                    switch (lineType.ToLower())
                    {
                        case "session":
                            try
                            {
                                // "abc;timeout=30" splits into "abc" and "timeout=30", and
                                // Remove(0, 8) drops "timeout=", leaving 30. Only a value with
                                // exactly two parts is read, so a header with further parameters
                                // keeps the old Timeout.
                                string[] sessionInfo = lineData.Split(new char[] { ';' });
                                SessionId = sessionInfo[0].Trim();
                                if (sessionInfo.Length == 2)
                                    Timeout = int.Parse(sessionInfo[1].Trim().Remove(0, 8));
                            }
                            catch (Exception e)
                            {
                                // Any failure, such as a non-numeric timeout, is rethrown as an
                                // RtspParserException naming the Session header.
                                throw new RtspParserException("Invalid session value.", "Session", e);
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

        /// <summary>
        /// Only the identifier is written; Timeout is parsed but does not appear in the output.
        /// </summary>
        public override string Generate()
        {
            // create the request string using the base class
            StringBuilder response = new StringBuilder(base.Generate());

            // add the extended info
            response.AppendFormat("Session: {0}" + Environment.NewLine, SessionId);

            // all done
            return response.ToString();
        }

        #endregion
    }
}
