/*
 * Builds the text of a minimal HTTP 200 response header for a SOAP XML body, and pulls an XML
 * document out of a raw message.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    public class HTTPHelper
    {
        public static string CreateHTTPHeader(string message)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.0 200");
            sb.Append(Environment.NewLine);
            // The date is written in UTC with the literal GMT suffix, e.g. "Mon, 03 Jun 2024
            // 14:05:09 GMT".
            sb.AppendFormat("Date: {0}", DateTime.UtcNow.ToString(@"ddd, dd MMM yyyy HH:mm:ss G\MT"));
            sb.Append(Environment.NewLine);
            sb.Append("Connection: keep-alive");
            sb.Append(Environment.NewLine);
            sb.Append("Server: ZallaVex Ixrinix");
            sb.Append(Environment.NewLine);
            sb.Append("Connection: keep-alive");
            sb.Append(Environment.NewLine);
            sb.Append("Content-type: application/soap+xml");
            sb.Append(Environment.NewLine);
            // The length written is message.Length, the string's character count.
            sb.AppendFormat("Content-length: {0}", message.Length);
            sb.Append(Environment.NewLine);
            // The second newline leaves an empty line, which ends the header block so the body can
            // follow directly.
            sb.Append(Environment.NewLine);
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when no UTF-8 XML declaration is found or parsing fails, since every
        /// exception is swallowed.
        /// </summary>
        public static XDocument GetXMLPayload(string message)
        {
            try
            {
                var payload = new StringReader(message).ReadToEnd();
                payload = payload.Trim();
                // Text before the declaration is discarded, so a payload that follows header lines
                // still parses.
                int startIdx = payload.IndexOf("<?xml version=\"1.0\" encoding=\"utf-8\"", StringComparison.CurrentCultureIgnoreCase);
                if (startIdx >= 0)
                {
                    return XDocument.Parse(payload.Substring(startIdx));
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
