/*
 * Adds the Session header to TEARDOWN requests: Parse runs the base parse and then rescans the
 * lines for Session, and Generate appends a Session line after the base headers.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace ValreTro.Net.Rtsp.Request
{
    public class RtspTeardownRequest : RtspRequest
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.TEARDOWN; }
        }

        public string SessionId { get; set; }

        #endregion

        #region Methods

        public override void Parse(string requestString)
        {
            // Base parsing supplies the request line, CSeq and authorization before this loop
            // looks for Session.
            base.Parse(requestString);

            StringReader reader = new StringReader(requestString);
            string line = reader.ReadLine();

            while (line != null)
            {
                int delimeterIndex = line.IndexOf(':');
                if (delimeterIndex > 0)  // must greate than 0
                {
                    string key = line.Substring(0, delimeterIndex);
                    string value = line.Substring(delimeterIndex + 1, line.Length - (delimeterIndex + 1)).Trim();
                    switch (key.ToLower())
                    {
                        case "session":
                            try
                            {
                                // Unlike SETUP, the whole value is kept, including any ';'
                                // parameters after the id.
                                SessionId = value;
                            }
                            catch (Exception exception)
                            {
                                throw new RtspParserException("Invalid session ID value.", "Session", exception);
                            }
                            break;
                    }
                }

                line = reader.ReadLine();
            }
        }

        public override string Generate()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.Generate());

            // Written even when SessionId is null or empty, giving a "Session: " line with no id.
            sb.AppendFormat("Session: {0}" + Environment.NewLine, SessionId);

            return sb.ToString();
        }

        #endregion
    }
}
