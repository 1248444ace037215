using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;
using Xunit;

namespace Tests.NetworkProjector
{
    /// <summary>
    /// The projector server as the host starts it: discovery on the WS-Discovery group
    /// 239.255.255.250:3702 and the SOAP control service on port 8888 (both fixed by the code).
    /// The Connect test needs the RDP peer of .ci/run (xrdp on 127.0.0.1:3389).
    /// </summary>
    public class NetProjectorServerTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private static readonly XNamespace Wsd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        private static readonly XNamespace Pro = "http://schemas.microsoft.com/windows/crp/2005/10/projector";
        private const string ProjectorActions = "http://schemas.microsoft.com/windows/crp/2005/10/projector/";

        private class Spare : IHasSpareInputs
        {
            public bool HasSpareInputs { get; set; } = true;
        }

        private static NetProjectorServer Start(Spare spare, string name)
        {
            var server = new NetProjectorServer(spare, name, null);
            Assert.True(server.Startup());
            return server;
        }

        /// <summary>
        /// Sends a datagram to the discovery group from this machine and returns the reply sent
        /// back to the sending port.
        /// </summary>
        private static string AskGroup(string message)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.Client.ReceiveTimeout = (int)Wait.TotalMilliseconds;
                byte[] data = Encoding.UTF8.GetBytes(message);
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702));
                IPEndPoint from = null;
                return Encoding.UTF8.GetString(udp.Receive(ref from));
            }
        }

        /// <summary>
        /// One SOAP request to the control service at address:8888; returns the answer's body.
        /// </summary>
        private static XDocument Soap(IPAddress address, string action, string body = "", string messageId = null)
        {
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"" + Wsa.NamespaceName + "\" xmlns:pro=\"" + Pro.NamespaceName + "\">"
                + "<soap:Header><wsa:Action>" + action + "</wsa:Action><wsa:MessageID>" + (messageId ?? "urn:uuid:" + Guid.NewGuid()) + "</wsa:MessageID></soap:Header>"
                + "<soap:Body>" + body + "</soap:Body></soap:Envelope>";
            byte[] content = Encoding.UTF8.GetBytes(request);
            using (var client = new TcpClient())
            {
                client.Connect(address, 8888);
                client.ReceiveTimeout = (int)Wait.TotalMilliseconds;
                var stream = client.GetStream();
                byte[] header = Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nContent-Type: application/soap+xml\r\nContent-Length: " + content.Length + "\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(content, 0, content.Length);

                // The answer's header lines end with the server's newline; a blank line ends it.
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\n\n") && !head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    Assert.True(b >= 0, "the control service closed the connection: " + head);
                    head.Append((char)b);
                }
                string lengthLine = head.ToString().Split('\n').First(l => l.StartsWith("Content-length:", StringComparison.OrdinalIgnoreCase));
                byte[] answer = new byte[int.Parse(lengthLine.Substring(lengthLine.IndexOf(':') + 1).Trim())];
                for (int read = 0; read < answer.Length;)
                {
                    read += stream.Read(answer, read, answer.Length - read);
                }
                return XDocument.Parse(Encoding.UTF8.GetString(answer));
            }
        }

        private static string Invitation(int port)
        {
            string xml = "<?xml version=\"1.0\"?><CRPInvitation Secured=\"false\">"
                + "<Ticket><E><A KH=\"kh\" ID=\"auth1\"/><C><T ID=\"1\" SID=\"0\"><L P=\"" + port + "\" N=\"127.0.0.1\"/></T></C></E></Ticket>"
                + "<Resolution Width=\"1024\" Height=\"768\"/></CRPInvitation>";
            return "<pro:Connect><pro:invitation>" + Convert.ToBase64String(Encoding.Unicode.GetBytes(xml)) + "</pro:invitation>"
                + "<pro:presentationName>Slides</pro:presentationName><pro:presenterName>Ann</pro:presenterName></pro:Connect>";
        }

        private static bool IsConnectFault(XDocument answer)
        {
            return answer.Descendants().Any(e => e.Name.LocalName == "Fault") && !answer.Descendants(Pro + "ConnectResponse").Any();
        }

        [Fact]
        public void ProbeAndNameRequestOnTheGroupAreAnswered()
        {
            var server = Start(new Spare(), "Room 1");
            try
            {
                string messageId = "urn:uuid:" + Guid.NewGuid();
                var match = XDocument.Parse(AskGroup("<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"" + Wsa.NamespaceName + "\" xmlns:wsd=\"" + Wsd.NamespaceName + "\">"
                    + "<soap:Header><wsa:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</wsa:Action><wsa:MessageID>" + messageId + "</wsa:MessageID></soap:Header>"
                    + "<soap:Body><wsd:Probe><wsd:Types>wsdp:Device pro:ProjectorPortType pro:ProjectorDevice</wsd:Types></wsd:Probe></soap:Body></soap:Envelope>"));

                var local = Helper.GetLocalIPAddressList().Select(a => a.ToString()).ToList();
                Assert.Equal(messageId, match.Descendants(Wsa + "RelatesTo").Single().Value);
                string address = match.Descendants(Wsd + "XAddrs").Single().Value;
                Assert.Contains(address, local.Select(a => "http://" + a + ":8888"));

                string[] name = AskGroup("BRIOCAST").Split('|');
                Assert.Equal("BRIOCAST", name[0]);
                Assert.Equal("Room 1", name[1]);
                Assert.Contains(name[2], local);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void GetAnswersWithTheDeviceMetadataAndTheControlAddress()
        {
            var server = Start(new Spare(), "Room 1");
            try
            {
                // The metadata names the address nearest the asker, so ask from this machine's own
                // network address.
                IPAddress local = Helper.GetFirstLocalIPAddress();
                string messageId = "urn:uuid:" + Guid.NewGuid();
                var answer = Soap(local, "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get", messageId: messageId);

                Assert.Equal(messageId, answer.Descendants(Wsa + "RelatesTo").Single().Value);
                Assert.Contains(answer.Descendants(Wsa + "Address").Select(a => a.Value), a => a == "http://" + local + ":8888");
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void NameSecuredAndCapabilitiesFollowTheServerSettings()
        {
            var server = Start(new Spare(), "Room 1");
            try
            {
                server.SetName("Room 2");
                Assert.Equal("Room 2 [Ixrinix]", Soap(IPAddress.Loopback, ProjectorActions + "GetName").Descendants(Pro + "GetNameResponse").Single().Value);

                Assert.Equal("0", Soap(IPAddress.Loopback, ProjectorActions + "GetSecured").Descendants(Pro + "GetSecuredResponse").Single().Value);
                server.SetPassword("secret");
                Assert.Equal("1", Soap(IPAddress.Loopback, ProjectorActions + "GetSecured").Descendants(Pro + "GetSecuredResponse").Single().Value);

                string capabilities = Soap(IPAddress.Loopback, ProjectorActions + "GetCapabilities").Descendants(Pro + "GetCapabilitiesResponse").Single().Value;
                Assert.Contains("<Resolution width=\"1920\" height=\"1080\"", capabilities);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void ConnectIsRefusedWithoutRoomForAnInput()
        {
            var spare = new Spare();
            var added = new ConcurrentQueue<IInput>();
            var server = Start(spare, "Room 1");
            server.InputAdded += (s, i) => added.Enqueue(i);
            try
            {
                // The invitation is refused while new inputs are not allowed or the host has no
                // spare input.
                server.AllowNewInputs = false;
                Assert.True(IsConnectFault(Soap(IPAddress.Loopback, ProjectorActions + "Connect", Invitation(1))));
                server.AllowNewInputs = true;
                spare.HasSpareInputs = false;
                Assert.True(IsConnectFault(Soap(IPAddress.Loopback, ProjectorActions + "Connect", Invitation(1))));
                Assert.Empty(added);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void ConnectOpensAnRdpSessionToThePresenterAsAnInput()
        {
            var added = new BlockingCollection<IInput>();
            var removed = new BlockingCollection<IInput>();
            var server = Start(new Spare(), "Room 1");
            server.InputAdded += (s, i) => added.Add(i);
            server.InputRemoved += (s, i) => removed.Add(i);
            try
            {
                var answer = Soap(IPAddress.Loopback, ProjectorActions + "Connect", Invitation(3389));
                Assert.Single(answer.Descendants(Pro + "ConnectResponse"));

                IInput input;
                Assert.True(added.TryTake(out input, TimeSpan.FromSeconds(30)), "no RDP session to the presenter (xrdp on 127.0.0.1:3389)");
                Assert.IsAssignableFrom<IRgbInput>(input);
                Assert.True(input.IsInputConnected);
                Assert.Equal(new System.Drawing.Size(1024, 768), input.InputResolution);
                Assert.Same(input, server.GetCurrentInputs().Single());
            }
            finally
            {
                server.Shutdown();
            }
            IInput gone;
            Assert.True(removed.TryTake(out gone, Wait));
            Assert.False(gone.IsInputConnected);
        }

        [Fact]
        public void AnEndpointShutDownByItsOwnHandlerStops()
        {
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var endpoint = new MulticastEndpoint();
            var handled = new System.Threading.ManualResetEventSlim();
            endpoint.DataReceivedEvent += (s, e) => { endpoint.Shutdown(); handled.Set(); };
            endpoint.Startup(IPAddress.Loopback, port, true);
            using (var sender = new UdpClient())
                sender.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
            Assert.True(handled.Wait(Wait));
            Assert.False(endpoint.IsRunning);
        }
    }
}
