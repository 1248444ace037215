using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FENVAVEL.Logging;
using ValreTro.Net.Rtsp.Request;
using ValreTro.Net.Rtsp.Response;

namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// TCP RTSP listener. Each request is parsed, a reply of the matching type is made and handed
    /// to ReceivedRtspRequest for the subclass to fill, then sent back. The server keeps the
    /// sessions per source index, times out sessions that nothing keeps alive and, once a user
    /// and password are set, answers every request but OPTIONS that lacks a valid digest login
    /// with 401 and a digest challenge.
    /// </summary>
    public class RtspServer
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(RtspServer));

        /// <summary>
        /// Guards RtspSessions.
        /// </summary>
        protected readonly object rtspSessionsLock = new object();

        /// <summary>
        /// Open sessions per source index: session id to the time (UTC) of the last request that
        /// kept it alive. A session is removed before TEARDOWN or SessionTimedOut is raised for
        /// it, so an empty collection means it was the source's last one.
        /// </summary>
        protected readonly Dictionary<int, Dictionary<string, DateTime>> RtspSessions = new Dictionary<int, Dictionary<string, DateTime>>();

        private readonly object connectionsLock = new object();
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private readonly object authLock = new object();
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private string rtspUserName;
        private string rtspPassword;
        private TcpListener listener;
        private System.Threading.Timer sessionTimer;

        public RtspServer()
        {
            SessionTimeout = 60;
        }

        /// <summary>
        /// Seconds a session lives after the last request that kept it alive: any request naming
        /// it, or any request on the connection that set it up.
        /// </summary>
        public int SessionTimeout { get; set; }

        public event EventHandler<ReceivedRtspRequestEventArgs> ReceivedRtspRequest;

        public event EventHandler<SessionDiedEventArgs> SessionTimedOut;

        #region Startup / Shutdown

        public virtual bool Startup(int port)
        {
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
            catch (SocketException ex)
            {
                Log.Error(ex, "RTSP server cannot listen on port {0}", port);
                listener = null;
                return false;
            }

            TcpListener acceptor = listener;
            new Thread(() => AcceptConnections(acceptor)) { IsBackground = true, Name = "RtspServer accept" }.Start();
            sessionTimer = new System.Threading.Timer(CheckSessionTimeouts, null, 1000, 1000);
            Log.Info("RTSP server listening on port {0}", port);
            return true;
        }

        public virtual void Shutdown()
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
            if (sessionTimer != null)
            {
                sessionTimer.Dispose();
                sessionTimer = null;
            }
            lock (connectionsLock)
            {
                foreach (TcpClient connection in connections)
                {
                    connection.Close();
                }
                connections.Clear();
            }
            lock (rtspSessionsLock)
            {
                RtspSessions.Clear();
            }
        }

        #endregion

        #region Authentication

        /// <summary>
        /// From now on every request but OPTIONS needs a digest login with this user and password.
        /// </summary>
        public bool SetRtspUserPass(string userName, string password)
        {
            lock (authLock)
            {
                rtspUserName = userName;
                rtspPassword = password;
            }
            return true;
        }

        public bool ClearRtspAuth()
        {
            lock (authLock)
            {
                rtspUserName = null;
                rtspPassword = null;
            }
            return true;
        }

        /// <summary>
        /// True without credentials set, for OPTIONS, or when the request's digest answers this
        /// connection's challenge (RFC 2617 without qop). Otherwise the connection gets a challenge
        /// if it had none.
        /// </summary>
        private bool IsAuthorized(RtspRequest request, ref WWWAuthenticateChallengeDigest challenge)
        {
            string userName, password;
            lock (authLock)
            {
                userName = rtspUserName;
                password = rtspPassword;
            }
            if (userName == null || request.Action == RtspAction.OPTIONS)
            {
                return true;
            }

            RtspDigestAuth digest = request.DigestAuth;
            if (challenge != null && digest != null && digest.Nonce == challenge.Nonce && digest.UserName == userName)
            {
                string expected = request.DigestResponse(userName, digest.Realm, password, digest.Nonce, digest.Uri);
                if (string.Equals(expected, digest.Response, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (challenge == null)
            {
                challenge = WWWAuthenticateChallengeDigest.Challenge();
            }
            return false;
        }

        #endregion

        #region Connections

        private void AcceptConnections(TcpListener acceptor)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = acceptor.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // the listener was stopped
                    return;
                }
                lock (connectionsLock)
                {
                    connections.Add(client);
                }
                new Thread(() => ServeConnection(client)) { IsBackground = true, Name = "RtspServer connection" }.Start();
            }
        }

        /// <summary>
        /// Reads requests from one connection until it closes and answers each in turn.
        /// </summary>
        private void ServeConnection(TcpClient client)
        {
            List<KeyValuePair<int, string>> ownSessions = new List<KeyValuePair<int, string>>();
            WWWAuthenticateChallengeDigest challenge = null;
            StringBuilder pending = new StringBuilder();
            byte[] buffer = new byte[8192];
            try
            {
                IPEndPoint remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
                NetworkStream stream = client.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    string message;
                    while ((message = TakeMessage(pending)) != null)
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(HandleRequest(message, remoteEndPoint, ownSessions, ref challenge));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // the connection was closed
            }
            finally
            {
                lock (connectionsLock)
                {
                    connections.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>
        /// Removes and returns the first whole message (headers up to the empty line, plus a body
        /// of Content-Length characters), or null while it is incomplete.
        /// </summary>
        private static string TakeMessage(StringBuilder pending)
        {
            string text = pending.ToString().TrimStart();
            int crlf = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int lf = text.IndexOf("\n\n", StringComparison.Ordinal);
            int headerEnd;
            if (crlf >= 0 && (lf < 0 || crlf < lf))
                headerEnd = crlf + 4;
            else if (lf >= 0)
                headerEnd = lf + 2;
            else
                return null;

            int contentLength = 0;
            foreach (string line in text.Substring(0, headerEnd).Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().ToLower() == "content-length")
                {
                    int.TryParse(line.Substring(colon + 1).Trim(), out contentLength);
                }
            }
            if (text.Length < headerEnd + contentLength)
            {
                return null;
            }

            pending.Clear().Append(text.Substring(headerEnd + contentLength));
            return text.Substring(0, headerEnd + contentLength);
        }

        #endregion

        #region Requests

        private string HandleRequest(string message, IPEndPoint remoteEndPoint, List<KeyValuePair<int, string>> ownSessions, ref WWWAuthenticateChallengeDigest challenge)
        {
            RtspRequest request;
            try
            {
                request = RtspRequest.CreateParse(message);
            }
            catch (Exception ex)
            {
                Log.Warn("Unreadable RTSP request from {0}: {1}", remoteEndPoint, ex.Message);
                return Reply(new RtspResponse { ResponseCode = 400 });
            }
            if (request == null)
            {
                return Reply(new RtspResponse { ResponseCode = 501 });
            }
            request.RemoteEndPoint = remoteEndPoint;
            KeepAlive(ownSessions);

            if (!IsAuthorized(request, ref challenge))
            {
                Log.Info("{0} {1} from {2} refused: no valid login", request.Action, request.Uri, remoteEndPoint);
                return Reply(new RtspResponse { ResponseCode = 401, SequenceID = request.SequenceId, AuthenticateChallengeDigest = challenge });
            }

            RtspResponse response = CreateResponse(request.Action);
            response.SequenceID = request.SequenceId;

            // find, open or close the session the request names
            string sessionId = GetSessionId(request);
            KeyValuePair<int, string> session = new KeyValuePair<int, string>(request.SourceIndex, sessionId);
            bool newSession = false;
            lock (rtspSessionsLock)
            {
                Dictionary<string, DateTime> sessions;
                RtspSessions.TryGetValue(request.SourceIndex, out sessions);
                bool known = sessions != null && !string.IsNullOrEmpty(sessionId) && sessions.ContainsKey(sessionId);
                if (request.Action == RtspAction.SETUP && !known)
                {
                    sessionId = NewSessionId();
                    session = new KeyValuePair<int, string>(request.SourceIndex, sessionId);
                    if (sessions == null)
                    {
                        sessions = new Dictionary<string, DateTime>();
                        RtspSessions.Add(request.SourceIndex, sessions);
                    }
                    sessions.Add(sessionId, DateTime.UtcNow);
                    ownSessions.Add(session);
                    newSession = true;
                }
                else if (known)
                {
                    sessions[sessionId] = DateTime.UtcNow;
                    if (request.Action == RtspAction.TEARDOWN)
                    {
                        sessions.Remove(sessionId);
                        ownSessions.Remove(session);
                    }
                }
                else if (request.Action == RtspAction.PLAY || request.Action == RtspAction.PAUSE || request.Action == RtspAction.TEARDOWN
                    || !string.IsNullOrEmpty(sessionId))
                {
                    return Reply(new RtspResponse { ResponseCode = 454, SequenceID = request.SequenceId });
                }
            }
            SetSessionId(response, sessionId);

            EventHandler<ReceivedRtspRequestEventArgs> handler = ReceivedRtspRequest;
            try
            {
                if (handler != null)
                {
                    handler(this, new ReceivedRtspRequestEventArgs(request, response));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{0} {1} from {2} failed", request.Action, request.Uri, remoteEndPoint);
                response = new RtspResponse { ResponseCode = 500, SequenceID = request.SequenceId };
            }
            // a reply the handler left without a code is a method it does not support
            if (response.ResponseCode < 0)
            {
                response = new RtspResponse { ResponseCode = 501, SequenceID = request.SequenceId };
            }

            // a refused SETUP opens no session
            if (newSession && response.ResponseCode != 200)
            {
                lock (rtspSessionsLock)
                {
                    Dictionary<string, DateTime> sessions;
                    if (RtspSessions.TryGetValue(session.Key, out sessions))
                    {
                        sessions.Remove(sessionId);
                        if (sessions.Count == 0)
                        {
                            RtspSessions.Remove(session.Key);
                        }
                    }
                }
                ownSessions.Remove(session);
            }

            return Reply(response);
        }

        /// <summary>
        /// A reply without a body ends with the empty line here; one with a body already has it.
        /// </summary>
        private static string Reply(RtspResponse response)
        {
            string reply = response.Generate();
            return response.ContentLength > 0 ? reply : reply + Environment.NewLine;
        }

        private static RtspResponse CreateResponse(RtspAction action)
        {
            switch (action)
            {
                case RtspAction.OPTIONS: return new RtspOptionsResponse();
                case RtspAction.DESCRIBE: return new RtspDescribeResponse();
                case RtspAction.SETUP: return new RtspSetupResponse();
                case RtspAction.PLAY: return new RtspPlayResponse();
                case RtspAction.PAUSE: return new RtspPauseResponse();
                case RtspAction.TEARDOWN: return new RtspTeardownResponse();
                case RtspAction.GET_PARAMETER: return new RtspGetParameterResponse();
                default: return new RtspResponse();
            }
        }

        private static string GetSessionId(RtspRequest request)
        {
            if (request is RtspSetupRequest) return ((RtspSetupRequest)request).SessionId;
            if (request is RtspPlayRequest) return ((RtspPlayRequest)request).SessionId;
            if (request is RtspPauseRequest) return ((RtspPauseRequest)request).SessionId;
            if (request is RtspTeardownRequest) return ((RtspTeardownRequest)request).SessionId;
            if (request is RtspGetParameterRequest) return ((RtspGetParameterRequest)request).SessionId;
            return null;
        }

        private static void SetSessionId(RtspResponse response, string sessionId)
        {
            if (response is RtspSetupResponse) ((RtspSetupResponse)response).SessionId = sessionId;
            else if (response is RtspPlayResponse) ((RtspPlayResponse)response).SessionId = sessionId;
            else if (response is RtspPauseResponse) ((RtspPauseResponse)response).SessionId = sessionId;
            else if (response is RtspGetParameterResponse) ((RtspGetParameterResponse)response).SessionId = sessionId;
        }

        private string NewSessionId()
        {
            byte[] bytes = new byte[8];
            random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        #endregion

        #region Session timeout

        /// <summary>
        /// Any request on a connection keeps the sessions it set up alive (a client may keep alive
        /// with OPTIONS, which names no session). Sessions that are gone are forgotten.
        /// </summary>
        private void KeepAlive(List<KeyValuePair<int, string>> ownSessions)
        {
            lock (rtspSessionsLock)
            {
                ownSessions.RemoveAll(own =>
                {
                    Dictionary<string, DateTime> sessions;
                    if (!RtspSessions.TryGetValue(own.Key, out sessions) || !sessions.ContainsKey(own.Value))
                    {
                        return true;
                    }
                    sessions[own.Value] = DateTime.UtcNow;
                    return false;
                });
            }
        }

        private void CheckSessionTimeouts(object state)
        {
            List<SessionDiedEventArgs> died = new List<SessionDiedEventArgs>();
            DateTime oldest = DateTime.UtcNow.AddSeconds(-SessionTimeout);
            lock (rtspSessionsLock)
            {
                foreach (KeyValuePair<int, Dictionary<string, DateTime>> source in RtspSessions)
                {
                    foreach (string sessionId in source.Value.Where(s => s.Value < oldest).Select(s => s.Key).ToList())
                    {
                        source.Value.Remove(sessionId);
                        died.Add(new SessionDiedEventArgs(source.Key, sessionId));
                    }
                }
            }

            foreach (SessionDiedEventArgs e in died)
            {
                Log.Info("RTSP session {0} of source {1} timed out", e.SessionId, e.SourceIndex);
                try
                {
                    EventHandler<SessionDiedEventArgs> handler = SessionTimedOut;
                    if (handler != null)
                    {
                        handler(this, e);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Timeout of RTSP session {0} failed", e.SessionId);
                }
            }
        }

        #endregion
    }
}
