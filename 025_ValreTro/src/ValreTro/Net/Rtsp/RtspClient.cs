/*
 * Runs an RTSP session over one blocking TCP connection. Startup opens the socket, and
 * SendRtspRequest builds a request for an action, sends it and calls ParseServerResponse, which
 * reads the reply and stores what it carries in fields that later requests reuse. Those fields
 * hold the session id, auth challenges, transport ports, SDP media descriptions and the action
 * list from OPTIONS. The action list is empty until an OPTIONS reply fills it, so OPTIONS must
 * come first; a usual order is Startup, OPTIONS, DESCRIBE, SETUP per control URL, PLAY, and
 * finally Shutdown. The H264 and audio helpers only read the media descriptions stored by the last
 * DESCRIBE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using FENVAVEL.Logging;
using ValreTro.Net.Rtsp.Request;
using ValreTro.Net.Rtsp.Response;
using ValreTro.Net.Sdp;
using ValreTro.Net.TcpSocket;

namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// One instance holds the state of one connection, so concurrent use from several threads would
    /// share the sequence number, session id and receive buffer.
    /// </summary>
    public class RtspClient
    {
        /// <summary>
        /// Holds the text of the most recent request and is cleared at the start of every send, so
        /// SentCommand only shows the last one.
        /// </summary>
        private readonly StringBuilder lastRequest = new StringBuilder();
        /// <summary>
        /// Holds the raw text of the most recent reply and is cleared before every read, including
        /// failed ones, so Response can be empty after an error.
        /// </summary>
        private readonly StringBuilder lastResponse = new StringBuilder();
        /// <summary>
        /// Used as CSeq and incremented after each sent request. A send failure, a 454 reply or
        /// Shutdown resets it to 0, so the next request after a reset carries CSeq 0, not 1.
        /// </summary>
        private int rtspSeqNum = 1;
        /// <summary>
        /// Default RTSP port, overwritten by Startup with the caller's port.
        /// </summary>
        private int rtspServerPort = 554;
        private List<RtspAction> availableActions = new List<RtspAction>();
        /// <summary>
        /// Static, so it is built once for the type and its name always carries id 1 from the first
        /// Interlocked.Add on _id, whatever the number of instances.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(String.Format("{0}({1})", typeof(RtspClient), Interlocked.Add(ref _id, 1)));

        public RtspClient()
        {
            // These transport defaults go into the first SETUP request and are replaced by the
            // values in a successful SETUP reply.
            CommunicationType = CommunicationType.Unicast;
            LowerTransport = LowerTransport.UDP;
            // Receive buffer for ReadTcpResponse; a reply longer than 15000 bytes arrives over
            // several reads and is joined there.
            buffer = new byte[15000];
            ConnectRetryInterval = 3000;
        }

        #region Properties

        /// <summary>
        /// True if the client is connected to a server.
        /// </summary>
        public bool IsConnected
        {
            // Tracks only the socket state: false before Startup and after Shutdown, because
            // Shutdown nulls the socket.
            get { return requestReplySocket != null && requestReplySocket.IsConnected(); }
        }

        /// <summary>
        /// User name to use when doing authenticating.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Password to use when doing authenticating.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// BASIC Authentication Object
        /// </summary>
        public RtspBasicAuth BasicAuth { get; private set; }

        /// <summary>
        /// Diagest Authentication Object
        /// </summary>
        public RtspDigestAuth DigestAuth { get; private set; }

        /// <summary>
        /// The time span to wait in between attempts to request the video.
        /// </summary>
        public int ConnectRetryInterval { get; set; }
        public string ServerHost { get; set; }
        public int RtspServerPort
        {
            get
            {
                return rtspServerPort;
            }
            set { rtspServerPort = value;}
        }
        /// <summary>
        /// Set only by Startup and used as the path part of RequestVideoURL.
        /// </summary>
        public string VideoFileName { get; private set; }
        
        /// <summary>
        /// A list of available RTSP actions, based on the response to RTSP OPTIONS action.
        /// </summary>
        public List<RtspAction> AvailableActions { get { return availableActions; } private set {availableActions = value;} }

        /// <summary>
        /// Flag to indicate if Multi/UniCast Stream
        /// </summary>
        public bool IsUniCast { get; set; }

        /// <summary>
        /// The multicast address the client should listen to.
        /// </summary>
        public string MultiCastAddress { get; private set; }

        /// <summary>
        /// Text of the last request without the extra line break added when sending.
        /// </summary>
        public string SentCommand
        {
            get { return lastRequest.ToString(); }
        }

        public CommunicationType CommunicationType { get; set; }

        public string Response
        {
            get { return lastResponse.ToString(); }
        }

        /// <summary>
        /// Sent in SETUP and then overwritten by the server port from a successful SETUP reply.
        /// </summary>
        public int RtpPort { get; set; }
        public int RtcpPort { get; set; }
        public LowerTransport LowerTransport { get; set; }
        /// <summary>
        /// Empty string when the last DESCRIBE reply had no Content-Base, and null before any
        /// DESCRIBE; GetMediaControlUrl uses it only when it starts with "rtsp:".
        /// </summary>
        public string RtspDescribeContentBase { get; private set; }
        /// <summary>
        /// Null until a DESCRIBE reply carries at least one media description; an empty later reply
        /// keeps the earlier list.
        /// </summary>
        public List<MediaDescription> MediaDescriptions { get; private set; }

        /// <summary>
        /// Return true if Media Descriptions contain H264 Video Stream
        /// </summary>
        /// <returns></returns>
        public bool HasH264VideoStream()
        {
            // No DESCRIBE stored yet means no stream is known.
            if (MediaDescriptions == null)
            {
                return false;
            }
            for (int i = 0; i < MediaDescriptions.Count; i++)
            {
                // ContainsKey is checked first so the indexer is never reached for a missing
                // rtpmap; the codec match is case-insensitive, so "H264/90000" matches.
                if (MediaDescriptions[i].Attributes.ContainsKey("rtpmap")
                    && MediaDescriptions[i].MediaType == MediaType.Video
                    && MediaDescriptions[i].Attributes["rtpmap"].ToLower().Contains("h264"))
                {
                    return true;
                }
            }
            return false;
        }


        #endregion

        #region H264 support

        /// <summary>
        /// Get H264 SPS and PPS in Media Description
        /// </summary>
        /// <param name="mediaDescriptions"></param>
        /// <param name="SPSByteArray"></param>
        /// <param name="PPSByteArray"></param>
        /// <returns></returns>
        public static bool GetH264SPSPPS(List<MediaDescription> mediaDescriptions, ref byte[] SPSByteArray, ref byte[] PPSByteArray)
        {
            // Null means DESCRIBE has not filled the list yet, so there is nothing to search.
            if (mediaDescriptions == null)
            {
                return false;
            }
            for (int i = 0; i < mediaDescriptions.Count; i++)
            {
                // Only the first H264 video entry is examined. If it has no fmtp attribute the
                // method still returns true and leaves both ref arrays unchanged, so callers must
                // check the arrays too.
                if (mediaDescriptions[i].Attributes.ContainsKey("rtpmap")
                    && mediaDescriptions[i].MediaType == MediaType.Video
                    && mediaDescriptions[i].Attributes["rtpmap"].ToLower().Contains("h264"))
                {
                    if (mediaDescriptions[i].Attributes.ContainsKey("fmtp"))
                    {
                        // Parameters are first split on spaces and semicolons and, if that gives
                        // nothing, split again on semicolons, so both "a=fmtp:96 sprop-parameter-sets=X,Y" and
                        // "...;sprop-parameter-sets=X,Y;..." are found.
                        string[] elements = mediaDescriptions[i].Attributes["fmtp"].Split(' ', ';');
                        string parameterSet = null;
                        for (int j = 0; j < elements.Length; j++)
                        {
                            if (elements[j].Trim().StartsWith("sprop-parameter-sets"))
                            {
                                // When several tokens start with the key, the last one wins
                                // because the loop does not stop on a match.
                                parameterSet = elements[j].Trim().Remove(0, "sprop-parameter-sets=".Length);
                            }
                        }
                        // Tokens from the first pass carry no trailing ";other=..." text.
                        if (parameterSet == null || parameterSet.Length <= 0)
                        {
                            elements = mediaDescriptions[i].Attributes["fmtp"].Split(';');
                            parameterSet = null;
                            for (int j = 0; j < elements.Length; j++)
                            {
                                if (elements[j].Trim().StartsWith("sprop-parameter-sets"))
                                {
                                    parameterSet = elements[j].Trim().Remove(0, "sprop-parameter-sets=".Length);
                                }
                            }

                        }
                        if (parameterSet == null || parameterSet.Length <= 0)
                        {
                            return false;
                        }

                        // The value is a comma-separated list of base64 sets. For "A,B,C" the
                        // first set (A) becomes SPS, the second (B) becomes PPS and C is ignored.
                        int offset = parameterSet.IndexOf(',');

                        // Convert.FromBase64String throws FormatException on malformed input, and
                        // nothing here catches it, so it reaches the caller.
                        SPSByteArray = Convert.FromBase64String(parameterSet.Substring(0, offset));

                        int startIndex = offset + 1;

                        // Looks for a second comma so that only the second set is decoded when
                        // more than two are present.
                        offset = parameterSet.IndexOf(',', startIndex);
                        if (offset > -1)
                        {
                            PPSByteArray = Convert.FromBase64String(parameterSet.Substring(startIndex, offset - startIndex));
                        }
                        else
                        {
                            PPSByteArray = Convert.FromBase64String(parameterSet.Substring(startIndex));
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get H264 SPS and PPS in Media Description
        /// </summary>
        /// <param name="SPSByteArray"></param>
        /// <param name="PPSByteArray"></param>
        /// <returns></returns>
        public bool GetH264SPSPPS(ref byte[] SPSByteArray, ref byte[] PPSByteArray)
        {
            // Uses the media descriptions stored by the last DESCRIBE; before that it returns
            // false.
            return GetH264SPSPPS(MediaDescriptions, ref SPSByteArray, ref PPSByteArray);
        }

        /// <summary>
        /// Get URL for H264 SETUP Request
        /// </summary>
        /// <returns></returns>
        public string GetH264SetupURL()
        {
            // The entry must also carry a control attribute; otherwise the loop moves on and may
            // end with an empty string.
            if (MediaDescriptions != null)
            {
                for (int i = 0; i < MediaDescriptions.Count; i++)
                {
                    if (MediaDescriptions[i].Attributes.ContainsKey("rtpmap")
                        && MediaDescriptions[i].MediaType == MediaType.Video
                        && MediaDescriptions[i].Attributes["rtpmap"].ToLower().Contains("h264")
                        && MediaDescriptions[i].Attributes.ContainsKey("control"))
                    {
                        return GetMediaControlUrl(MediaDescriptions[i].Attributes["control"]);
                    }
                }
            }
            return string.Empty;
        }

        #endregion

        #region Audio support

        /// <summary>
        /// Reports any audio description regardless of codec.
        /// </summary>
        public bool HasAudioStream()
        {
            if (MediaDescriptions == null)
            {
                return false;
            }
            for (int i = 0; i < MediaDescriptions.Count; i++)
            {
                if (MediaDescriptions[i].MediaType == MediaType.Audio)
                {
                    return true;
                }
            }
            return false;
        }

        public string GetAudioSetupURL()
        {
            if (MediaDescriptions != null)
            {
                for (int i = 0; i < MediaDescriptions.Count; i++)
                {
                    // Returns the URL of the first audio entry that has a control attribute, or an
                    // empty string when none has one.
                    if (MediaDescriptions[i].MediaType == MediaType.Audio  && MediaDescriptions[i].Attributes.ContainsKey("control"))
                    {
                        return GetMediaControlUrl(MediaDescriptions[i].Attributes["control"]);
                    }
                }
            }
            return string.Empty;
        }

        #endregion

        #region General
        /// <summary>
        /// Returns the first video entry whatever its codec, or null before DESCRIBE.
        /// </summary>
        public MediaDescription GetVideoMediaDescription()
        {
            if (MediaDescriptions != null)
            {
                for (int i = 0; i < MediaDescriptions.Count; i++)
                {
                    if (MediaDescriptions[i].MediaType == MediaType.Video)
                    {
                        return MediaDescriptions[i];
                    }
                }
            }
            return null;
        }

        public MediaDescription GetAudioMediaDescription()
        {
            if (MediaDescriptions != null)
            {
                for (int i = 0; i < MediaDescriptions.Count; i++)
                {
                    if (MediaDescriptions[i].MediaType == MediaType.Audio)
                    {
                        return MediaDescriptions[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get all URL for SETUP Request
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllSetupURLs()
        {
            // Collects one URL per description with a control attribute, in SDP order.
            List<string> urls = new List<string>();
            if (MediaDescriptions != null)
            {
                for (int i = 0; i < MediaDescriptions.Count; i++)
                {
                    if (MediaDescriptions[i].Attributes.ContainsKey("control"))
                    {
                        urls.Add(GetMediaControlUrl(MediaDescriptions[i].Attributes["control"]));
                    }
                }
            }
            // Without any control attribute it still yields one URL built from an empty control,
            // which is the absolute Content-Base as is or RequestVideoURL followed by "/".
            if (urls.Count == 0)
            {
                urls.Add(GetMediaControlUrl(""));
            }
            return urls;
        }

        /// <summary>
        /// Media Attribute "control"
        /// </summary>
        /// <param name="mediaControlUrl"></param>
        /// <returns></returns>
        private string GetMediaControlUrl(string mediaControlUrl)
        {
            if (string.IsNullOrEmpty(mediaControlUrl) || mediaControlUrl == "*")
            {
                mediaControlUrl = "";
            }
            if (IsAbsoluteRTSPUrl(mediaControlUrl))
            {
                return mediaControlUrl;
            }
            else if (IsAbsoluteRTSPUrl(RtspDescribeContentBase))
            {
                // No separator is added here, so the result relies on the Content-Base's own
                // trailing slash.
                return string.Format("{0}{1}", RtspDescribeContentBase, mediaControlUrl);
            }
            return string.Format("{0}/{1}", RequestVideoURL, mediaControlUrl);
        }


        private bool IsAbsoluteRTSPUrl(string mediaControlUrl)
        {
            if (string.IsNullOrEmpty(mediaControlUrl))
            {
                return false;
            }

            return (mediaControlUrl.Length >= "rtsp:".Length)
                   && (mediaControlUrl.Substring(0, "rtsp:".Length) == "rtsp:");
        }

        #endregion

        #region Code to handle RTSP client
        public string RequestVideoURL
        {
            get
            {
                return string.Format("rtsp://{0}:{1}/{2}", ServerHost, RtspServerPort, VideoFileName);
            }
        }

        public bool Startup(IPEndPoint remoteEndPoint, string url)
        {
            // Forwards the endpoint's address text and port to the string overload.
            return Startup(remoteEndPoint.Address.ToString(), remoteEndPoint.Port, url);
        }

        /// <summary>
        /// Start listening to the remote server using TCP based transport for RTSP commands and returning the video
        /// in RTP packets.
        /// </summary>
        /// <param name="server">The server to listen to.</param>
        /// <returns>True/False informing of the success of this action.</returns>
        public bool Startup(string server, int port, string url)
        {
            // These fields are set before connecting, so RequestVideoURL is valid even when the
            // connection fails.
            ServerHost = server;
            RtspServerPort = port;
            VideoFileName = url;

            requestReplySocket = new TcpSocketClient(server, port, string.Format("RtspClient {0}:{1}/{2}", server, port, url));
            // Only opens the TCP connection; no RTSP request is sent until one of the Send methods
            // is called.
            return requestReplySocket.Startup();
        }

        public void Shutdown(string setupUrl)
        {
            // Does nothing when Startup was never called or Shutdown already ran.
            if (requestReplySocket != null)
            {
                TraceQueue.TraceOld(this, TracingLevel.DEBUG, "Shutting down {0}...", RequestVideoURL);
                try
                {
                    // TEARDOWN is sent only while a session id exists. A given setupUrl is used as
                    // its URI, otherwise RequestVideoURL is used.
                    if (!string.IsNullOrEmpty(rtspSessionID))
                    {
                        if (string.IsNullOrEmpty(setupUrl))
                        {
                            SendRtspRequest(RtspAction.TEARDOWN);
                        }
                        else
                        {
                            SendRtspTeardownRequest(setupUrl);
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Exceptions from TEARDOWN are swallowed above, so this reset and the socket close
                // always run.
                lastResponse.Clear();
                lastRequest.Clear();

                rtspSessionID = null;
                rtspSeqNum = 0;
                // Emptying the action list means that after reconnecting, OPTIONS must be sent
                // again before other actions are actually sent.
                AvailableActions.Clear();

                MultiCastAddress = null;

                requestReplySocket.Shutdown();
                requestReplySocket = null;

                TraceQueue.TraceOld(this, TracingLevel.DEBUG, "Shutting down {0} complete", RequestVideoURL);
            }
        }

        /// <summary>
        /// When the connection state to the requested video server changes an event will be raised to inform
        /// interested parties of the change.
        /// </summary>
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Parses the resposne to a RTSP request making sure it is well formed and contains a valid response code
        /// (Between 100 and 505).
        /// 
        /// This is currently a very basic implementation.
        /// </summary>
        /// <returns>The response code contained in the response.</returns>
        private int ParseServerResponse(RtspAction action)
        {
            try
            {
                // Cleared before reading, so a failed read leaves Response empty.
                lastResponse.Clear();
                RtspResponse rtspResponses = new RtspResponse();

                string strResponse = ReadTcpResponse();
                Log.Debug("RTSP Session '{0}' response to action {1} : {2}", rtspSessionID, action, strResponse);

                if (string.IsNullOrEmpty(strResponse))
                {
                    // An empty read, from a closed socket, a missing socket or a read error, is
                    // reported as -1.
                    return -1;
                }

                lastResponse.Append(strResponse);

                // The generic parse runs first to get the status code and any auth challenge.
                rtspResponses.Parse(strResponse);
                // A stored challenge is replaced only by a new non-null one. The first reply sets
                // it even when null, so a later reply without a challenge keeps the earlier one.
                if (BasicAuth == null || rtspResponses.BasicAuth != null)
                {
                    BasicAuth = rtspResponses.BasicAuth;
                }

                if (DigestAuth == null || rtspResponses.DigestAuth != null)
                {
                    DigestAuth = rtspResponses.DigestAuth;
                }

                // Only 200 and 401 replies are parsed again as the action-specific type; any other
                // code is returned from the generic parse without changing state.
                if (rtspResponses.ResponseCode == 200 || rtspResponses.ResponseCode == 401)
                {
                    switch (action)
                    {
                        case RtspAction.SETUP:
                            rtspResponses = new RtspSetupResponse();
                            break;
                        case RtspAction.PLAY:
                            rtspResponses = new RtspPlayResponse();
                            break;
                        case RtspAction.PAUSE:
                            rtspResponses = new RtspPauseResponse();
                            break;
                        case RtspAction.TEARDOWN:
                            rtspResponses = new RtspTeardownResponse();
                            break;
                        case RtspAction.DESCRIBE:
                            rtspResponses = new RtspDescribeResponse();
                            break;
                        case RtspAction.OPTIONS:
                            rtspResponses = new RtspOptionsResponse();
                            break;
                        case RtspAction.GET_PARAMETER:
                            rtspResponses = new RtspGetParameterResponse();
                            break;
                        default:
                            break;
                    }
                    // The action-specific parse reads the same text again to get its extra fields.
                    rtspResponses.Parse(strResponse);

                    switch (action)
                    {
                        case RtspAction.SETUP:
                            {
                                RtspSetupResponse setupResp = (RtspSetupResponse)rtspResponses;
                                // SETUP and TEARDOWN change state only on 200, while DESCRIBE and
                                // OPTIONS below are applied on a 401 as well.
                                if (rtspResponses.ResponseCode == 200)
                                {
                                    rtspSessionID = setupResp.SessionId;
                                    // For multicast the address comes from the Transport
                                    // destination, and for unicast it is the server host itself.
                                    if (setupResp.CommunicationType == CommunicationType.Multicast)
                                    {
                                        MultiCastAddress = setupResp.Destination;
                                    }
                                    if (setupResp.CommunicationType == CommunicationType.Unicast)
                                    {
                                        MultiCastAddress = ServerHost;
                                    }
                                    IsUniCast = (setupResp.CommunicationType == CommunicationType.Unicast);

                                    RtpPort = setupResp.RtpPort;
                                    RtcpPort = setupResp.RtcpPort;

                                    LowerTransport = setupResp.LowerTransport;
                                }
                            }
                            break;
                        case RtspAction.TEARDOWN:
                            {
                                RtspTeardownResponse teardownResp = (RtspTeardownResponse)rtspResponses;
                                if (teardownResp.ResponseCode == 200)
                                {
                                    rtspSessionID = null;
                                }
                            }
                            break;
                        case RtspAction.DESCRIBE:
                            {
                                RtspDescribeResponse descResp = (RtspDescribeResponse)rtspResponses;
                                RtspDescribeContentBase = "";
                                if (!string.IsNullOrEmpty(descResp.ContentBase))
                                {
                                    RtspDescribeContentBase = descResp.ContentBase;
                                }

                                if (descResp.Content.SessionDescription != null)
                                {
                                    if (descResp.Content.SessionDescription.ConnectionAddress != "0.0.0.0")
                                    {
                                        MultiCastAddress = descResp.Content.SessionDescription.ConnectionAddress;
                                    }
                                    else
                                    {
                                        MultiCastAddress = descResp.Content.SessionDescription.OriginAddress;
                                    }
                                }
                                if (descResp.Content.MediaDescriptions != null && descResp.Content.MediaDescriptions.Count > 0)
                                {
                                    MediaDescriptions = descResp.Content.MediaDescriptions;
                                }
                            }
                            break;
                        case RtspAction.OPTIONS:
                            {
                                RtspOptionsResponse getOptionsResp = (RtspOptionsResponse)rtspResponses;
                                // Appends instead of replacing, so repeated OPTIONS replies add
                                // duplicates, which the membership test in SendRtspRequest does
                                // not mind.
                                AvailableActions.AddRange(getOptionsResp.Actions);
                            }
                            break;
                        default:
                            break;
                    }
                }
                // Returns the code from whichever parse ran last; both read the same status line.
                return rtspResponses.ResponseCode;
            }
            catch (Exception ex)
            {
                // Any parse error is logged and reported as -1.
                TraceQueue.TraceOld(ex, TracingLevel.ERROR, (object)null);
                return -1;
            }
        }

        /// <summary>
        /// Replaced by a fresh array of the same size after each read in ReadTcpResponse.
        /// </summary>
        byte[] buffer;
        /// <summary>
        /// Null before Startup and after Shutdown.
        /// </summary>
        TcpSocketClient requestReplySocket;

        /// <summary>
        /// 读 TCP 返回数据
        /// </summary>
        /// <returns></returns>
        private string ReadTcpResponse()
        {
            StringBuilder receivedDataString = new StringBuilder();
            int len = 0;
            int contentLength = 0;
            int receivedTotal = 0;
            try
            {
                while (true)
                {
                    // A missing socket ends the read with whatever text has been collected so far.
                    if (requestReplySocket == null)
                    {
                        receivedTotal = 0;
                        break;
                    }
                    // Reads are blocking. The loop ends on a read of 0 or less, or once the body
                    // bytes received reach the Content-Length seen so far.
                    requestReplySocket.ReceiveSocketSync(buffer, ref receivedTotal);
                    if (receivedTotal <= 0)
                    {
                        break;
                    }
                    // len counts all bytes of this reply, while receivedTotal is only the byte
                    // count of the last read.
                    len += receivedTotal;
                    if (len > 0)
                    {
                        // Each chunk is decoded on its own before being appended.
                        receivedDataString.Append(Encoding.UTF8.GetString(buffer, 0, receivedTotal));
                        // The whole text is scanned again after each chunk, and a found value is
                        // kept even if a later scan returns 0.
                        int length = GetContentLength(receivedDataString);
                        if (length > 0)
                        {
                            contentLength = length;
                        }
                        buffer = new byte[buffer.Length];
                        // Once the header is complete, only the bytes after it are compared with
                        // the body length.
                        string received = receivedDataString.ToString();
                        int headerEnd = received.IndexOf("\r\n\r\n");
                        // Before the blank line is seen, the loop stops once the total bytes
                        // exceed the Content-Length known so far. After it, with a 100-byte header
                        // including the blank line and Content-Length 50, the loop stops once len
                        // reaches 150. A reply without a body (Content-Length 0) stops right after
                        // its headers.
                        if (headerEnd < 0 ? len > contentLength : len - Encoding.UTF8.GetByteCount(received.Substring(0, headerEnd + 4)) >= contentLength)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Any socket or decode error gives an empty string, which ParseServerResponse
                // reports as -1.
                return string.Empty;
            }
            return receivedDataString.ToString();
        }
        /// <summary>
        /// 获取返回数据长度
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int GetContentLength(StringBuilder response)
        {
            // The header name is matched case-insensitively and the first value that parses wins.
            // int.TryParse accepts the surrounding spaces and the "\r" left by splitting on '\n',
            // so "Content-Length: 120\r" gives 120. It returns 0 when no such line exists.
            int contentLength = 0;
            string[] lines = response.ToString().Split('\n');
            foreach (string line in lines)
            {
                if (line.ToLower().StartsWith("content-length:"))
                {
                    string[] lengthSplit = line.Split(':');
                    if (lengthSplit.Length != 0)
                    {
                        if (int.TryParse(lengthSplit[1], out contentLength))
                        {
                            return contentLength;
                        }
                    }
                }
            }
            return contentLength;
        }

        /// <summary>
        /// Allows the sending of a basic RTSP request, such as Options, Setup, Play and Pause.  THe server MUST be
        /// connected before using this method.
        /// </summary>
        /// <param name="request_type">Type of request to send.</param>
        /// <returns>The response code contained in the response, or -1 when the server is not connected.</returns>
        public int SendRtspRequest(RtspAction request_type)
        {
            // Uses start time 0 and no URL, so the request URI falls back to RequestVideoURL.
            return SendRtspRequest(request_type, 0, "");
        }

        public int SendRtspOptionsRequest()
        {
            return SendRtspRequest(RtspAction.OPTIONS);
        }

        public int SendRtspDescribeRequest()
        {
            // After a 401, ParseServerResponse has already stored the challenge, so the single
            // retry carries credentials built from it; a second 401 is returned as is.
            int requestResult = SendRtspRequest(RtspAction.DESCRIBE);
            if (requestResult == 401)
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR,
                    String.Format("Need to Auth for source rtsp://{0}:{1}/{2}", ServerHost, RtspServerPort,
                        VideoFileName)
                    );
                return SendRtspRequest(RtspAction.DESCRIBE);
            }
            return requestResult;
        }

        public int SendRtspSetupRequest(string setupURL)
        {
            return SendRtspRequest(RtspAction.SETUP, 0, setupURL);
        }

        public int SendRtspPlayRequest(string setupURL)
        {
            return SendRtspRequest(RtspAction.PLAY, 0, setupURL);
        }

        public int SendRtspPauseRequest(string setupURL)
        {
            return SendRtspRequest(RtspAction.PAUSE, 0, setupURL);
        }

        public int SendRtspTeardownRequest(string setupURL)
        {
            return SendRtspRequest(RtspAction.TEARDOWN, 0, setupURL);
        }

        /// <summary>
        /// Builds, sends and parses one request, and returns the status code or -1 on any failure.
        /// </summary>
        public int SendRtspRequest(RtspAction action, int time, string setupURL)
        {
            // An action not yet listed by an OPTIONS reply is not sent and 200 is returned. On a
            // fresh client DESCRIBE therefore returns 200 without any traffic until OPTIONS has
            // listed it.
            if (AvailableActions != null && action != RtspAction.OPTIONS && AvailableActions.Where(x => x == action).Count() == 0)
            {
                return 200;
            }

            lastRequest.Clear();
            Log.Trace("Sending {0} action for SessionID '{1}' to '{2}'", action, rtspSessionID, setupURL);
            try
            {
                RtspRequest rtspRequest = null;
                switch (action)
                {
                    case RtspAction.SETUP:
                        {
                            RtspSetupRequest request = new RtspSetupRequest();
                            request.TransportProtocol = SetupTransport.RTP_AVP;
                            request.RtpPort = RtpPort;
                            request.RtcpPort = RtcpPort;
                            request.CommunicationType = CommunicationType;
                            request.LowerTransport = LowerTransport;
                            // A session id from an earlier SETUP is added, so further tracks join
                            // the same session.
                            if (!string.IsNullOrEmpty(rtspSessionID))
                            {
                                request.SessionId = rtspSessionID;
                            }
                            rtspRequest = request;
                        }
                        break;
                    case RtspAction.PLAY:
                        // time is in seconds and becomes the PLAY start time; the public wrappers
                        // always pass 0.
                        rtspRequest = new RtspPlayRequest { SessionId = rtspSessionID, StartTime = TimeSpan.FromSeconds(time) };
                        break;
                    case RtspAction.PAUSE:
                        rtspRequest = new RtspPauseRequest { SessionId = rtspSessionID };
                        break;
                    case RtspAction.TEARDOWN:
                        rtspRequest = new RtspTeardownRequest { SessionId = rtspSessionID };
                        break;
                    case RtspAction.DESCRIBE:
                        rtspRequest = new RtspDescribeRequest();
                        break;
                    case RtspAction.OPTIONS:
                        rtspRequest = new RtspOptionsRequest();
                        break;
                    case RtspAction.GET_PARAMETER:
                        rtspRequest = new RtspGetParameterRequest { SessionId = rtspSessionID };
                        break;
                    case RtspAction.SET_PARAMETER:
                        // SET_PARAMETER has no request type, so it reaches the throw below and
                        // ends as -1 in the general catch.
                        rtspRequest = null;
                        break;
                    default:
                        break;
                }

                if (rtspRequest != null)
                {
                    if (action == RtspAction.SETUP || action == RtspAction.PLAY || action == RtspAction.TEARDOWN || action == RtspAction.PAUSE)
                    {
                        // A setupURL is used only if it starts with "rtsp"; anything else,
                        // including a relative control, falls back to RequestVideoURL.
                        if (!string.IsNullOrEmpty(setupURL) && setupURL.StartsWith("rtsp"))
                        {
                            rtspRequest.Uri = setupURL;
                        }
                        else
                        {
                            rtspRequest.Uri = RequestVideoURL;
                        }
                    }
                    else
                    {
                        rtspRequest.Uri = RequestVideoURL;
                    }

                    rtspRequest.SequenceId = rtspSeqNum;
                    rtspRequest.UserName = UserName;
                    rtspRequest.Password = Password;
                    // The stored challenges are passed with the credentials so the request can
                    // build its auth header.
                    rtspRequest.BasicAuth = BasicAuth;
                    rtspRequest.DigestAuth = DigestAuth;

                    // Without a socket nothing is sent, yet the sequence number still increments
                    // and the read below returns -1.
                    if (requestReplySocket != null)
                    {
                        string reply = rtspRequest.Generate() + Environment.NewLine;
                        int sendLen = 0;
                        // A failed send clears the session and the sequence number, so the next
                        // SETUP starts a new session.
                        if (!requestReplySocket.SendSocketSync(Encoding.UTF8.GetBytes(reply), ref sendLen))
                        {
                            rtspSessionID = string.Empty;
                            rtspSeqNum = 0;
                            return -1;
                        }
                    }

                    // Generate is called a second time only for the record in SentCommand.
                    lastRequest.Append(rtspRequest.Generate());
                    rtspSeqNum++;
                }
                else
                {
                    throw new Exception(action + " not supported.");
                }

                int returnCode = ParseServerResponse(action);
                // 454 (Session Not Found) drops the session id and the sequence number as well.
                if (returnCode == 454)
                {
                    rtspSessionID = string.Empty;
                    rtspSeqNum = 0;
                }
                return returnCode;
            }
            catch (IOException)
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "RTSP connection lost while sending a {0} action to {1}.", action, ServerHost);
                return -1;
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "{0} in SendRtspRequest: {1}", ex.GetType().Name, ex.Message);
                return -1;
            }
        }

        #endregion
        /// <summary>
        /// Null until a SETUP reply returns 200. A TEARDOWN 200 or Shutdown sets it to null, and a
        /// send failure or 454 sets it to empty; both count as having no session.
        /// </summary>
        private string rtspSessionID;
        /// <summary>
        /// Only used to number Log's name.
        /// </summary>
        private static int _id;
    }
}
