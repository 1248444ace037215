/*
 * Models the reply to a SETUP request: the session and timeout, plus the negotiated transport,
 * delivery mode, destination, TTL and port pair. Parse runs the base response parser, then reads
 * the Session header and the Transport header. SplitTransportString divides the Transport header's
 * first field into a protocol and a lower transport. Generate writes a Session header with its
 * timeout and a Transport header whose layout is chosen by IsUnicast, which Parse never sets.
 */
using System;
using System.IO;
using System.Text;

namespace ValreTro.Net.Rtsp.Response
{
    public class RtspSetupResponse : RtspResponse
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.SETUP; }
        }         

        public string SessionId { get; set; }

        public int Timeout { get; set; }

        /// <summary>
        /// When true, Generate uses the client_port layout; when false, it uses the
        /// destination/port layout. This flag is independent of CommunicationType.
        /// </summary>
        public bool IsUnicast { get; set; }

        public SetupTransport TransportProtocol { get; set; }

        public LowerTransport LowerTransport { get; set; }

        public CommunicationType CommunicationType { get; set; }

        public string Destination { get; set; }

        public byte TimeToLive { get; set; }

        /// <summary>
        /// 0 means no port has been parsed or set.
        /// </summary>
        public int RtpPort { get; set; }

        public int RtcpPort { get; set; }

        #endregion

        #region Constructors

        public RtspSetupResponse()
            : base()
        {
            SessionId = null;
            // 60 is kept when the Session header has no timeout part, and Generate always writes
            // it.
            Timeout = 60;
            TransportProtocol = SetupTransport.RTP_AVP;
            LowerTransport = LowerTransport.UDP;
            CommunicationType = CommunicationType.Multicast;
            Destination = null;
            TimeToLive = 64; // from: http://www.freesoft.org/CIE/RFC/1889/24.htm "... default TTL of 64."
            RtpPort = 0;
            RtcpPort = 0;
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
                                string[] sessionInfo = lineData.Split(new char[] { ';' });
                                SessionId = sessionInfo[0].Trim();
                                // "abc;timeout=30" gives SessionId "abc" and Timeout 30. With one
                                // part, Timeout stays 60, and with more than two parts it is not
                                // read.
                                if (sessionInfo.Length == 2)
                                    Timeout = int.Parse(sessionInfo[1].Trim().Remove(0, 8));
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid session value.", "Session", e);
                            }
                            break;
                        case "transport":
                            try
                            {
                                // Remove(0, 10) cuts "Transport:" from the raw line, so
                                // "RTP/AVP/UDP;unicast;client_port=5000-5001" then splits into
                                // three fields. The first two fields are required: a missing
                                // second field, or an unknown protocol or delivery mode, throws,
                                // and the catch below wraps the error.
                                string[] transportInfo = (line.Remove(0, 10)).Trim().Split(new char[] { ';' });
                                TransportProtocol = GetTransportProtocol(transportInfo[0]);
                                LowerTransport = GetLowerTransportAndDefaultToUdp(transportInfo[0]);
                                // The helper maps the text of the second field, such as "unicast"
                                // in the example above, to a CommunicationType; a null result
                                // becomes a parse error.
                                CommunicationType? ct = RtspHelper.GetCommunicationTypeFromString(transportInfo[1]);
                                if (ct.HasValue)
                                    CommunicationType = ct.Value;
                                else
                                    throw new RtspParserException("Invalid communication type value.", "Transport");
                                // Every field, including the first two, is tested for the optional
                                // parameters, so the order of fields after the first two does not
                                // matter.
                                for (int i = 0; i < transportInfo.Length; i++)
                                {
                                    // Remove(0, 12) drops "destination=" and Remove(0, 4) drops
                                    // "ttl=". The TTL must fit in a byte, so a value above 255
                                    // fails the parse.
                                    if (transportInfo[i].StartsWith("destination"))
                                        Destination = transportInfo[i].Remove(0, 12);
                                    else if (transportInfo[i].StartsWith("ttl"))
                                        TimeToLive = byte.Parse(transportInfo[i].Remove(0, 4));
                                    else if ((transportInfo[i].StartsWith("port="))
                                        || (transportInfo[i].StartsWith("client_port=")))
                                    {
                                        // "5000-5001" sets RtpPort 5000 and RtcpPort 5001, while
                                        // "5000-" sets only RtpPort. A value without '-', or one
                                        // starting with it, sets neither.
                                        String sPorts = (transportInfo[i].Split(new Char[] { '=' }))[1];
                                        int lowLength = sPorts.IndexOf('-');
                                        if (lowLength > 0)
                                        {
                                            RtpPort = int.Parse(sPorts.Substring(0, sPorts.IndexOf('-')));
                                            if (sPorts.Length > (lowLength + 1))
                                                RtcpPort = int.Parse(sPorts.Substring(sPorts.IndexOf('-') + 1));
                                        }                                        
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid transport value.", "Transport", e);
                            }
                            break;
                    }
                }

                // read the next line
                line = r.ReadLine();
            }
        }

        /*
         * TRANSPORT-SPC = TRANS-SPC / "RTP/AVP/UDP"
         * TRANSPORT-SPC-2 = "RTP/AVP/TCP"
         * TRANS-SPC     = "RTP/AVP"
         * Appended "/UDP" is an optional addition to Transport header in RTSP/1.0
         */
        private string[] SplitTransportString(string value)
        {
            // Splits at the second slash: "RTP/AVP/UDP" gives "RTP/AVP" and "UDP". "RTP/AVP", or
            // any value with fewer slashes, comes back whole with an empty second part.
            string[] transportProtocolAndLowerTransportProtocol = new string[2];
            int indexOfSlash = value.IndexOf("/");
            int indexOfSlashForSecondPart = -1;
            if (indexOfSlash > 0)
                indexOfSlashForSecondPart = value.IndexOf("/", indexOfSlash + 1);
            // A missing slash is not an error to the caller: the protocol lookup still sees the
            // whole value, and the lower transport gets an empty string.
            if (indexOfSlash < 0 || indexOfSlashForSecondPart < 0)
            {
                // error
                transportProtocolAndLowerTransportProtocol[0] = value;
                transportProtocolAndLowerTransportProtocol[1] = string.Empty;
                return transportProtocolAndLowerTransportProtocol;
            }
            transportProtocolAndLowerTransportProtocol[0] = value.Substring(0, indexOfSlashForSecondPart);
            transportProtocolAndLowerTransportProtocol[1] = value.Substring(indexOfSlashForSecondPart + 1);
            return transportProtocolAndLowerTransportProtocol;
        }

        private SetupTransport GetTransportProtocol(string fullTransportSpec)
        {
            // split the "RTP/AVP/UDP" string into "RTP/AVP" and "UDP" and parse seperately
            string[] transportProtocolAndLowerTranportProtocol = SplitTransportString(fullTransportSpec);
            // Only the part before the second slash is looked up, so "RTP/AVP/TCP" and "RTP/AVP"
            // name the same protocol; an unknown protocol throws.
            SetupTransport? setupTransport = RtspHelper.GetSetupTransportFromString(transportProtocolAndLowerTranportProtocol[0]);
            if (setupTransport.HasValue)
                return setupTransport.Value;

            throw new RtspParserException("Invalid Transport Protocol.", "Transport-protocol");
        }

        private LowerTransport GetLowerTransportAndDefaultToUdp(string fullTransportSpec)
        {
            // split the "RTP/AVP/UDP" string into "RTP/AVP" and "UDP" and parse seperately
            string[] transportProtocolAndLowerTranportProtocol = SplitTransportString(fullTransportSpec);
            // When the helper yields no value for the second part, which is empty for a plain
            // "RTP/AVP", the method falls back to UDP rather than failing.
            LowerTransport? lowerTransport = RtspHelper.GetLowerTransportFromString(transportProtocolAndLowerTranportProtocol[1]);
            if (lowerTransport.HasValue)
                return lowerTransport.Value;

            // default "just in case"
            return LowerTransport.UDP;
        }

        #endregion

        #region Generate

        /// <summary>
        /// Timeout is always written with the session. In both Transport layouts the second port is
        /// RtpPort + 1, so RtpPort 5000 gives 5000-5001 whatever RtcpPort holds; the unicast layout
        /// omits Destination.
        /// </summary>
        public override string Generate()
        {
 
            // create the request string using the base class
            StringBuilder response = new StringBuilder(base.Generate());
                        
            // add the extended info
            response.AppendFormat("Session: {0};timeout={1}" + Environment.NewLine, SessionId, Timeout);
                        
            if (IsUnicast)
                response.AppendFormat("Transport: {0}/{1};{2};ttl={3};client_port={4}-{5}" + Environment.NewLine,
                    RtspHelper.GetStringFromSetupTransport(TransportProtocol),
                    RtspHelper.GetStringFromLowerTransport(LowerTransport),
                    RtspHelper.GetStringFromCommunicationType(CommunicationType),
                    TimeToLive, RtpPort, RtpPort + 1);
            else
                response.AppendFormat("Transport: {0}/{1};{2};destination={3};ttl={4};port={5}-{6}" + Environment.NewLine,
                    RtspHelper.GetStringFromSetupTransport(TransportProtocol),
                    RtspHelper.GetStringFromLowerTransport(LowerTransport),
                    RtspHelper.GetStringFromCommunicationType(CommunicationType),
                    Destination, TimeToLive, RtpPort, RtpPort + 1);
            
            // all done
            return response.ToString();
        }

        #endregion
    
    }
}
