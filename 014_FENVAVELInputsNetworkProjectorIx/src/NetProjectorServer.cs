using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    public class NetProjectorServer : IInputProvider
    {
        public event InputAddedHandler InputAdded;
        
        public event InputRemovedHandler InputRemoved;

        private static readonly TraceQueue Log = new TraceQueue("NetProjectorServer");
        private WSDiscoveryProbeMatch _probeMatch;
        private MulticastEndpoint _endPoint;
        private TCPServer _tcpServer;
        /// <summary>
        /// Held here so it can be set before Startup and copied into each new TCP server.
        /// </summary>
        private bool allowNewInputs = true; 

        /// <summary>
        /// Gets or sets a value indicating whether allow new inputs to be added
        /// </summary>
        public bool AllowNewInputs
        {
            get { return allowNewInputs; }
            set 
            {
                // Only a real change is pushed to the TCP server.
                if (allowNewInputs!=value)
                {
                    allowNewInputs = value;
                    OnAllowNewInputsChanged();
                }
            }
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Both are passed to each TCP server that Startup creates, so changes also apply after a
        /// restart.
        /// </summary>
        private string _password;
        private string _brioname;

        
        /// <summary>
        /// Updates the running TCP server immediately if there is one.
        /// </summary>
        public void SetName(string ixrinixName)
        {
            _brioname = ixrinixName;
            if (_tcpServer != null)
            {
                _tcpServer.SetIxrinixName(_brioname); 
            }
        }

        /// <summary>
        /// Add local IP address to multicast group for WS_Discovery
        /// </summary>
        /// <param name="address">The network interface to be added to the multicast group</param>
        public void AddMembershipIntoMGrp(IPAddress address)
        {
            if (_endPoint != null)
            {
                _endPoint.AddMembershipIntoMGrp(address);
                //invalidate the cache since network configuration has changed
                Helper.CleanupCachedLocalAdapters(AddressFamily.InterNetwork);
            }
        }

        /// <summary>
        /// A failed drop is logged as a warning instead of reaching the caller, and in that case
        /// the adapter cache is not cleared.
        /// </summary>
        public void DropMembershipFromMGrp(IPAddress address)
        {
            if (_endPoint == null) return;
            try
            {
                _endPoint.DropMembershipFromMGrp(address);
                //invalidate the cache since network configuration has changed
                Helper.CleanupCachedLocalAdapters(AddressFamily.InterNetwork);
            }
            catch (Exception e)
            {
                Log.Warn("Error Droping Membership from MGrp for {0}. {1}",address,e.Message);
            }
        }

        /// <summary>
        /// A null or empty name falls back to the machine name, and a null or empty password
        /// becomes the empty string.
        /// </summary>
        public NetProjectorServer(IHasSpareInputs hasSpareInputs, string ixrinixName =null, string password = null)
        {
            _hasSpareInputs = hasSpareInputs;
            _password = string.Empty;
            _brioname = Environment.MachineName;
            if (!string.IsNullOrEmpty(password))
            {
                _password = password;
            }
            if (!string.IsNullOrEmpty(ixrinixName))
            {
                _brioname = ixrinixName;
            }
        }

        public bool Startup()
        {
            try
            {
                // Stopping first lets a repeated Startup replace both servers instead of adding
                // more.
                Shutdown();
                var messageId = Guid.NewGuid();

                // The GUID given to the probe match is the same one the TCP server is started with
                // below.
                _probeMatch= new WSDiscoveryProbeMatch(messageId,Guid.NewGuid());

                _tcpServer = new TCPServer(_hasSpareInputs,_brioname, _password);
                _tcpServer.AllowNewConnections = AllowNewInputs;
                _tcpServer.InputAdded += tcpServer_InputAdded;
                _tcpServer.InputRemoved += tcpServer_InputRemoved;
                // The TCP server starts before the discovery listener, so it is listening before
                // any probe reply can advertise port 8888.
                _tcpServer.Startup(8888,messageId);
                
                _endPoint = new MulticastEndpoint();
                _endPoint.DataReceivedEvent += endpoint_DataReceivedEvent;
                // The false argument makes the endpoint join the multicast group rather than act
                // as plain unicast.
                _endPoint.Startup("239.255.255.250", 3702,false);
                IsRunning = true;
                return true;
            }
            catch (Exception)
            {
                // IsRunning stays false when any step throws.
                return false;
            }
        }



        /// <summary>
        /// Discovery stops first, then the TCP server. Exceptions are swallowed, so calling this on
        /// an unstarted or half-started server still returns normally.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (_endPoint != null)
                {
                    _endPoint.DataReceivedEvent -= endpoint_DataReceivedEvent;
                    _endPoint.Shutdown();
                    _endPoint = null;
                }
                if(_tcpServer != null)
                {
                    _tcpServer.Shutdown();
                    _tcpServer.InputAdded -= tcpServer_InputAdded;
                    _tcpServer.InputRemoved -= tcpServer_InputRemoved;
                    _tcpServer = null;
                }
                IsRunning = false;
            }
            catch (Exception)
            {
            }            
        }

        public void SetPassword(string newPassword)
        {
            // The stored value is also what the next Startup passes to its new TCP server.
            _password = newPassword;
            _tcpServer.SetPassword(newPassword);
        }

        #region Event Handlers

        private void OnAllowNewInputsChanged()
        {
            // Before Startup the flag is applied when the TCP server is created.
            if (_tcpServer != null)
            {
                _tcpServer.AllowNewConnections = AllowNewInputs;
            }
        }

        /// <summary>
        /// Re-raises the TCP server's events with this provider as the sender.
        /// </summary>
        void tcpServer_InputRemoved(object sender, IInput inputRemoved)
        {
            InputRemoved?.Invoke(this, inputRemoved);
        }

        void tcpServer_InputAdded(object sender, IInput inputAdded)
        {
            InputAdded?.Invoke(this, inputAdded);
        }

        private void endpoint_DataReceivedEvent(object sender, DataReceivedEventArgs e)
        {
            try
            {
                // Only Length bytes are decoded because the receive buffer is larger than most
                // datagrams.
                var message = Encoding.UTF8.GetString(e.Data, 0, e.Length);
                if (!string.IsNullOrEmpty(message))
                {
                    // ToUpper makes the query match case-insensitively, so "briocast" is answered
                    // too.
                    if (message.ToUpper() == "BRIOCAST")
                    {
                        //we have received a request from another Ixrinix to get is name
                        var nameReply = string.Format("BRIOCAST|{0}|{1}", _brioname, Helper.GetFirstLocalIPAddress(e.Sender).ToString());
                        var nameReplySender = new UnicastSender();
                        nameReplySender.Startup(e.Sender.ToString(), e.SenderPort);
                        nameReplySender.SendDataAsync(Encoding.UTF8.GetBytes(nameReply)).Wait(5000);
                        nameReplySender.Shutdown();
                        return;
                    }
                }
                // Any other text is parsed as XML; non-XML input, including an empty message,
                // throws and is traced by the catch below.
                XDocument xdocument = XDocument.Parse(message);
                var discoveryNs = (XNamespace)"http://schemas.xmlsoap.org/ws/2005/04/discovery";
                var addressingNs = (XNamespace)"http://schemas.xmlsoap.org/ws/2004/08/addressing";
                // SingleOrDefault gives null when there is no Types element and throws when there
                // is more than one.
                var type = xdocument.Descendants(discoveryNs + "Types").Select(x => x.Value).SingleOrDefault();
                if (type != null)
                {
                    // Only these two exact type strings get a reply; any other probe is ignored.
                    if ((type == "wsdp:Device user:ProjectorPortType") ||
                        (type == "wsdp:Device pro:ProjectorPortType pro:ProjectorDevice"))
                    {
                        var messageId = xdocument.Descendants(addressingNs + "MessageID").Select(x => x.Value).SingleOrDefault();
                        Log.Info("WS Discovery for MessageID {0}", messageId);
                        var endPoint = new UnicastSender();
                        endPoint.Startup(e.Sender.ToString(), e.SenderPort);
                        // The probe's MessageID goes to the response builder together with 8888,
                        // the port the TCP server was started on.
                        var reply = _probeMatch.BuildResponse(e.Sender, 8888, messageId);
                        TraceQueue.TraceOld(this,TracingLevel.Debug, "Sending {0}...", reply);
                        endPoint.SendDataAsync(Encoding.UTF8.GetBytes(reply)).Wait(5000);
                        endPoint.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(ex);
            }            
        }
        #endregion

        private readonly IHasSpareInputs _hasSpareInputs;

        /// <summary>
        /// Returns null before Startup and after Shutdown, because there is no TCP server then.
        /// </summary>
        public IEnumerable<IInput> GetCurrentInputs()
        {
            return _tcpServer?.RdpSessions;
        }
    }
}
