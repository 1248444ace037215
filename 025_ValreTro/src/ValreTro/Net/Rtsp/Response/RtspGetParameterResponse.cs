using System;
using System.IO;
using System.Text;

namespace ValreTro.Net.Rtsp.Response
{
    /// <summary>
    /// Get-parameter reply (used as a keep-alive) that carries the session id.
    /// </summary>
    public class RtspGetParameterResponse : RtspResponse
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.GET_PARAMETER; }
        }

        public string SessionId { get; set; }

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
                if (colon > 0 && line.Substring(0, colon).ToLower() == "session")
                {
                    SessionId = line.Substring(colon + 1).Split(';')[0].Trim();
                }

                // read the next line
                line = r.ReadLine();
            }
        }

        #endregion

        #region Generate

        public override string Generate()
        {
            // create the response string using the base class
            StringBuilder response = new StringBuilder(base.Generate());

            if (SessionId != null)
                response.AppendFormat("Session: {0}" + Environment.NewLine, SessionId);

            // all done
            return response.ToString();
        }

        #endregion
    }
}
