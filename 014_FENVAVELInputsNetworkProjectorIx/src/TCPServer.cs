using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using FENVAVEL.Logging;
using ValreTro.Crypto.MileTor;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    /// <summary>
    /// The projector's SOAP control service over HTTP, the address the discovery reply advertises.
    /// Each request's wsa:Action picks the answer built by WSDiscoveryMetaData. A Connect carries the
    /// presenting PC's RDP invitation: when new connections are allowed and the host has a spare
    /// input, the service answers and opens an RDP session to the PC, which becomes an input until
    /// the PC ends it.
    /// </summary>
    public class TCPServer
    {
        private static readonly TraceQueue Log = new TraceQueue("NetProjectorServer|TCPServer");

        private const string AddressingNamespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";

        public event InputAddedHandler InputAdded;

        public event InputRemovedHandler InputRemoved;

        private readonly IHasSpareInputs _hasSpareInputs;
        private readonly List<RDPProtocol> _rdpSessions = new List<RDPProtocol>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private string _ixrinixName;
        private string _password;
        private TcpListener _listener;
        private Guid _messageId;
        private RDPSecuredInvitationHash _signatureVerifier;
        private volatile bool _running;

        public TCPServer(IHasSpareInputs hasSpareInputs, string ixrinixName, string password)
        {
            _hasSpareInputs = hasSpareInputs;
            _ixrinixName = ixrinixName;
            _password = password ?? string.Empty;
            AllowNewConnections = true;
        }

        /// <summary>
        /// When false, every Connect is answered with a connect fault.
        /// </summary>
        public bool AllowNewConnections { get; set; }

        /// <summary>
        /// The RDP sessions that are inputs now.
        /// </summary>
        public IEnumerable<IInput> RdpSessions
        {
            get
            {
                lock (_rdpSessions)
                {
                    return _rdpSessions.Cast<IInput>().ToList();
                }
            }
        }

        public void SetPassword(string password)
        {
            _password = password ?? string.Empty;
        }

        public void SetIxrinixName(string ixrinixName)
        {
            _ixrinixName = ixrinixName;
        }

        /// <summary>
        /// Listens on the port on every address; messageId is the endpoint id the discovery reply
        /// gave out, repeated in the metadata answers.
        /// </summary>
        public void Startup(int port, Guid messageId)
        {
            _messageId = messageId;
            _signatureVerifier = new RDPSecuredInvitationHash(IntPtr.Zero);
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "NetProjector TCPServer" }.Start();
        }

        public void Shutdown()
        {
            _running = false;
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
            List<RDPProtocol> sessions;
            lock (_rdpSessions)
            {
                sessions = _rdpSessions.ToList();
                _rdpSessions.Clear();
            }
            foreach (RDPProtocol session in sessions)
            {
                session.InputStatusChanged -= session_InputStatusChanged;
                session.Shutdown();
                InputRemoved?.Invoke(this, session);
            }
            if (_signatureVerifier != null)
            {
                _signatureVerifier.Dispose();
                _signatureVerifier = null;
            }
        }

        private void AcceptLoop()
        {
            TcpListener listener = _listener;
            while (_running && listener != null)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => ServeClient(client)) { IsBackground = true, Name = "NetProjector TCPServer client" }.Start();
                }
                catch (Exception e)
                {
                    if (_running)
                    {
                        Log.Warn("Accept failed: {0}", e.Message);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Answers the requests of one keep-alive connection until the client closes it.
        /// </summary>
        private void ServeClient(TcpClient client)
        {
            try
            {
                IPAddress sender = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                NetworkStream stream = client.GetStream();
                string request;
                while (_running && (request = ReadHttpRequest(stream)) != null)
                {
                    string reply = HandleRequest(request, sender);
                    if (reply == null)
                    {
                        continue;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(HTTPHelper.CreateHTTPHeader(reply) + reply);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                if (_running)
                {
                    Log.Debug("Connection ended: {0}", e.Message);
                }
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>
        /// Reads one HTTP request: the header up to the blank line, then Content-Length bytes of
        /// body. Returns the body as text, or null when the connection has closed.
        /// </summary>
        private static string ReadHttpRequest(NetworkStream stream)
        {
            List<byte> header = new List<byte>();
            while (header.Count < 4 || header[header.Count - 4] != '\r' || header[header.Count - 3] != '\n'
                   || header[header.Count - 2] != '\r' || header[header.Count - 1] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                header.Add((byte)b);
            }
            int contentLength = 0;
            foreach (string line in Encoding.ASCII.GetString(header.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(line.Substring(colon + 1).Trim(), out contentLength);
                }
            }
            byte[] body = new byte[contentLength];
            int read = 0;
            while (read < contentLength)
            {
                int n = stream.Read(body, read, contentLength - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// The wsa:Action of a request, by its last path segment.
        /// </summary>
        private static WSRequest Classify(string request)
        {
            XDocument document = HTTPHelper.GetXMLPayload(request);
            if (document == null)
            {
                return WSRequest.UKNOWN;
            }
            string action = document.Descendants((XNamespace)AddressingNamespace + "Action").Select(x => x.Value.Trim()).FirstOrDefault();
            if (string.IsNullOrEmpty(action))
            {
                return WSRequest.UKNOWN;
            }
            switch (action.Substring(action.LastIndexOf('/') + 1).ToLowerInvariant())
            {
                case "get":
                    return WSRequest.TransferGet;
                case "getname":
                    return WSRequest.ProjectorGetName;
                case "getsecured":
                    return WSRequest.ProjectorGetSecured;
                case "getcapabilities":
                    return WSRequest.GetCapabilities;
                case "getstate":
                    return WSRequest.GetState;
                case "connect":
                    return WSRequest.Connect;
                case "subscribe":
                    return WSRequest.Subscribe;
                case "unsubscribe":
                    return WSRequest.UnSubscribe;
                default:
                    return WSRequest.UKNOWN;
            }
        }

        private string HandleRequest(string request, IPAddress sender)
        {
            WSRequest kind = Classify(request);
            Log.Debug("{0} from {1}", kind, sender);
            WSDiscoveryMetaData metaData = new WSDiscoveryMetaData(request, _messageId);
            switch (kind)
            {
                case WSRequest.TransferGet:
                    return metaData.CreateGetTransferSoapMessage(sender);
                case WSRequest.ProjectorGetName:
                    return metaData.CreateGetNameSoapMessage(_ixrinixName);
                case WSRequest.ProjectorGetSecured:
                    return metaData.CreateGetSecuredSoapMessage(_password);
                case WSRequest.GetCapabilities:
                    return metaData.CreateGetCapbilitiesSoapMessage();
                case WSRequest.GetState:
                    return metaData.CreateGetStateSoapMessage();
                case WSRequest.Connect:
                    return Connect(metaData, sender);
                case WSRequest.Subscribe:
                    return metaData.CreateSubscribeSoapMessage(sender);
                case WSRequest.UnSubscribe:
                    return metaData.CreateUnSubscribeSoapMessage();
                default:
                    Log.Warn("Request from {0} with no known action ignored", sender);
                    return null;
            }
        }

        /// <summary>
        /// Accepts or refuses a presentation. The RDP session is opened after the answer has gone
        /// out, on a thread of its own.
        /// </summary>
        private string Connect(WSDiscoveryMetaData metaData, IPAddress sender)
        {
            if (!AllowNewConnections || (_hasSpareInputs != null && !_hasSpareInputs.HasSpareInputs))
            {
                Log.Info("Connect from {0} refused: {1}", sender, AllowNewConnections ? "no spare input" : "new connections not allowed");
                return metaData.CreateDisconnectSoapMessage();
            }
            string reply;
            try
            {
                reply = metaData.CreateConnectSoapMessage(_signatureVerifier, _password);
            }
            catch (Exception e)
            {
                Log.Warn("Connect from {0} refused: invitation not understood ({1})", sender, e.Message);
                return metaData.CreateDisconnectSoapMessage();
            }
            Task.Run(() => OpenSession(sender, metaData));
            return reply;
        }

        private void OpenSession(IPAddress sender, WSDiscoveryMetaData metaData)
        {
            RDPProtocol session = new RDPProtocol(sender.ToString(), metaData.RDPPort, metaData.ScreenWidth, metaData.ScreenHeight,
                metaData.AuthString, metaData.SessionID);
            session.InputStatusChanged += session_InputStatusChanged;
            if (!session.Startup())
            {
                session.InputStatusChanged -= session_InputStatusChanged;
                Log.Warn("No RDP session to {0}:{1}", sender, metaData.RDPPort);
                return;
            }
            lock (_rdpSessions)
            {
                if (!_running || !session.IsInputConnected)
                {
                    session.InputStatusChanged -= session_InputStatusChanged;
                    session.Shutdown();
                    return;
                }
                _rdpSessions.Add(session);
            }
            InputAdded?.Invoke(this, session);
        }

        /// <summary>
        /// A session that is no longer connected is shut down and removed.
        /// </summary>
        private void session_InputStatusChanged(IInput input, InputStatus status)
        {
            if (status.connected)
            {
                return;
            }
            RDPProtocol session = input as RDPProtocol;
            bool removed;
            lock (_rdpSessions)
            {
                removed = session != null && _rdpSessions.Remove(session);
            }
            if (!removed)
            {
                return;
            }
            session.InputStatusChanged -= session_InputStatusChanged;
            session.Shutdown();
            InputRemoved?.Invoke(this, session);
        }
    }
}
