/*
 * Parses and writes the SETUP-specific headers of an RTSP request on top of the base request
 * handling. Parse first runs the base parse for the request line, CSeq and authorization, then
 * rescans every line for Transport and Session. Transport yields the profile, lower transport,
 * delivery type and client ports, while Session keeps the id before any parameters. Generate
 * appends a Transport header built from the same properties and, when an id is set, a Session
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ValreTro.Net.Rtsp.Request
{
    public class RtspSetupRequest : RtspRequest
    {
        /// <summary>
        /// Backing field so Int32.TryParse can write the RTCP port through out.
        /// </summary>
        private int rtcpPort;

        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.SETUP; }
        }

        public SetupTransport TransportProtocol { get; set; }

        public LowerTransport LowerTransport
        {
            get;
            set;
        }

        public CommunicationType CommunicationType { get; set; }

        public int RtpPort { get; set; }

        public int RtcpPort
        {
            get { return rtcpPort; }
            set { rtcpPort = value; }
        }

        public string SessionId { get; set; }

        #endregion

        #region Methods

        public override void Parse(string requestString)
        {
            // The base pass has already read every header line, so this loop reads the string
            // again only for Transport and Session.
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
                        case "transport":
                            try
                            {
                                // Removes the 10 characters of "Transport:" from the raw line; the
                                // key match above guarantees they are the header name and colon.
                                string[] elements = line.Remove(0, "Transport:".Count()).Trim().Split(new char[] { ';' });

                                string transportString;
                                string lowerTransportValue;
                                // Example: "RTP/AVP/TCP" gives profile "RTP/AVP" and lower
                                // transport "TCP", while "RTP/AVP" alone defaults to UDP.
                                if (elements[0].Count(c => c == '/') == 2)
                                {
                                    string[] transportElements = elements[0].Split(new char[] { '/' });
                                    transportString = string.Format("{0}/{1}", transportElements[0], transportElements[1]);
                                    lowerTransportValue = transportElements[2];
                                }
                                else
                                {
                                    transportString = elements[0];
                                    lowerTransportValue = "UDP";
                                }
                                SetupTransport? transportProtocol = RtspHelper.GetSetupTransportFromString(transportString);
                                if (transportProtocol.HasValue)
                                {
                                    TransportProtocol = transportProtocol.Value;
                                }
                                else
                                {
                                    // This and the two throws below are inside the try, so callers
                                    // see them wrapped as "Invalid transport value." with the
                                    // specific exception as inner.
                                    throw new RtspParserException("Invalid setup transport protocol value.", "Transport");
                                }

                                LowerTransport? lowerTransport = RtspHelper.GetLowerTransportFromString(lowerTransportValue);
                                if (lowerTransport.HasValue)
                                {
                                    LowerTransport = lowerTransport.Value;
                                }
                                else
                                {
                                    throw new RtspParserException("Invalid lower transport protocol value.", "Transport");
                                }

                                // The second field must be a communication type RtspHelper
                                // recognises; a missing field throws and is wrapped likewise.
                                CommunicationType? communicationType = RtspHelper.GetCommunicationTypeFromString(elements[1]);
                                if (communicationType.HasValue)
                                {
                                    CommunicationType = communicationType.Value;
                                }
                                else
                                {
                                    throw new RtspParserException("Invalid communication type value.", "Transport");
                                }

                                for (int i = 0; i < elements.Length; i++)
                                {
                                    if (elements[i].Trim().StartsWith("client_port"))
                                    {
                                        // Example: client_port=5000-5001 gives RtpPort 5000 and
                                        // RtcpPort 5001; "5000" alone sets only RtpPort and leaves
                                        // RtcpPort as it was.
                                        string strPort = elements[i].Trim().Remove(0, "client_port=".Count());
                                        int minusIndex = strPort.IndexOf('-');
                                        if (minusIndex < 0)
                                        {
                                            RtpPort = Int32.Parse(strPort);
                                        }
                                        else
                                        {
                                            RtpPort = Int32.Parse(strPort.Substring(0, minusIndex));
                                            if (strPort.Length > minusIndex + 1)
                                            {
                                                // A non-numeric second port makes TryParse set
                                                // RtcpPort to 0 without an error; a trailing dash
                                                // with nothing after leaves it unchanged.
                                                Int32.TryParse(strPort.Substring(minusIndex + 1, strPort.Length - (minusIndex + 1)), out rtcpPort);
                                            }
                                        }
                                    }
                                }
                            }
                            catch(Exception exception)
                            {
                                throw new RtspParserException("Invalid transport value.", "Transport", exception);
                            }
                            
                            break;
                        case "session":
                            // Keeps only the id before the first ';', so "12345;timeout=60"
                            // becomes "12345".
                            SessionId = value.Split(';')[0].Trim();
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

            // The RTCP port written is always RtpPort + 1 and the RtcpPort property isn't used, so
            // RtpPort 5000 writes client_port=5000-5001.
            sb.AppendFormat("Transport: {0}/{1};{2};client_port={3}-{4}" + Environment.NewLine, 
                RtspHelper.GetStringFromSetupTransport(TransportProtocol), RtspHelper.GetStringFromLowerTransport(LowerTransport), RtspHelper.GetStringFromCommunicationType(CommunicationType),
                this.RtpPort, RtpPort + 1);

            // The Session line is left out when no id is set.
            if (!string.IsNullOrEmpty(SessionId))
            {
                sb.AppendFormat("Session: {0}{1}", SessionId, Environment.NewLine);
            }


            return sb.ToString();
        }

        #endregion
    }
}
