using System;
using System.IO;
using System.Text;
using ValreTro.Net.Sdp;

namespace ValreTro.Net.Rtsp.Response
{
    /// <summary>
    /// Describe reply: the Content-Base header and the SDP document carried as its body.
    /// </summary>
    public class RtspDescribeResponse : RtspResponse
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.DESCRIBE; }
        }

        public string ContentBase { get; set; }

        /// <summary>
        /// Never null; a reply without a body leaves it with no session and no media.
        /// </summary>
        public SessionDescriptionProtocol Content { get; set; }

        /// <summary>
        /// Byte count of the SDP body; 0 when the document has no session and no media.
        /// </summary>
        public override int ContentLength
        {
            get { return Encoding.UTF8.GetByteCount(Body()); }
        }

        #endregion

        #region Constructors

        public RtspDescribeResponse()
            : base()
        {
            ContentBase = null;
            Content = new SessionDescriptionProtocol();
        }

        #endregion

        #region Parsing

        public override void Parse(string responseString)
        {
            // call the base class
            base.Parse(responseString);

            // the headers end at the first empty line; the SDP follows it
            StringReader r = new StringReader(responseString);
            string line = r.ReadLine();
            while (!string.IsNullOrEmpty(line))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().ToLower() == "content-base")
                {
                    ContentBase = line.Substring(colon + 1).Trim();
                }
                line = r.ReadLine();
            }
            Content.Parse(r.ReadToEnd());
        }

        #endregion

        #region Generate

        /// <summary>
        /// With a body, the headers are followed by the empty line and the SDP, so the message is
        /// complete; without one the caller ends the headers as for any other reply.
        /// </summary>
        public override string Generate()
        {
            // create the response string using the base class
            StringBuilder response = new StringBuilder(base.Generate());

            if (ContentBase != null)
                response.AppendFormat("Content-Base: {0}" + Environment.NewLine, ContentBase);

            string body = Body();
            if (body.Length > 0)
            {
                response.Append("Content-Type: application/sdp" + Environment.NewLine);
                response.AppendFormat("Content-Length: {0}" + Environment.NewLine, Encoding.UTF8.GetByteCount(body));
                response.Append(Environment.NewLine);
                response.Append(body);
            }

            // all done
            return response.ToString();
        }

        private string Body()
        {
            if (Content == null || (Content.SessionDescription == null && Content.MediaDescriptions.Count == 0))
                return string.Empty;
            return Content.Generate();
        }

        #endregion
    }
}
