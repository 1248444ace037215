using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Rabbit.EventingConsumerFactory;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.OLEDDisplay;
using Calrevel.Quateza;
using Calrevel.Quateza.AddressBook;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.Outputs;
using Calrevel.Quateza.Security;
using Calrevel.Quateza.Security.PasswordGenerator;
using Calrevel.Quateza.ViewManager;
using Calrevel.Quateza.Wifi;
using Calrevel.Quateza.Wifi.WlanInterface;
using Calrevel.Registry;
using ConejoCore;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Concurrency.Timer;
using Fix.Jalvera.Quateza.Common;
using IxrinixExternalApi;
using Tests.Quateza;
using ValreTro.SystemCore.CommandProcessor;
using Xunit;
using Config = Calrevel.Messaging.Config;

namespace Tests.ExternalApi
{
    /// <summary>
    /// The external API host as 004's Program builds it (on a free port), its commands answered
    /// through JALVERA over the broker. The class shares the server's fixed JALVERA queue with the
    /// other tests that run a JALVERA server, so it runs in their collection.
    /// </summary>
    public class ExternalApiTests
    {
        private static readonly ConnectionInfo Connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
        private static readonly ModelFactory ModelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);

        /// <summary>
        /// The host as 004's Program builds it, on a free port instead of 11135.
        /// </summary>
        private static CommandProcessorHost StartHost(out int port)
        {
            port = Tests.Quateza.Server.FreePort();
            var host = new CommandProcessorHost(Connection, port, () => new QuatezaCommandProcessor(), ModelFactory, new QueueingConsumerFactory());
            Assert.True(host.Startup());
            return host;
        }

        /// <summary>
        /// Sends each command as a line and reads its reply, which ends with " >".
        /// </summary>
        private static string[] Send(int port, params string[] commands)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 60000;
                var replies = new string[commands.Length];
                for (var i = 0; i < commands.Length; i++)
                {
                    var line = Encoding.ASCII.GetBytes(commands[i] + "\r\n");
                    stream.Write(line, 0, line.Length);
                    var reply = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!reply.ToString().EndsWith(" >"))
                    {
                        var count = stream.Read(buffer, 0, buffer.Length);
                        Assert.True(count > 0, "connection closed before the reply ended");
                        reply.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                    replies[i] = reply.ToString();
                }
                return replies;
            }
        }

        /// <summary>
        /// The server's RPC side as App.CreateDependencies builds it on a unit without board or
        /// licence (debug outputs, no touch screens, no Wi-Fi adapter): QuatezaServer and the view
        /// manager's handlers behind 022's JalveraServer.
        /// </summary>
        private sealed class ServerSide : IDisposable
        {
            public readonly Server Env = new Server();
            public readonly InputManager InputManager = new InputManager();
            public readonly QuatezaServer Server;
            private readonly IxrinixExchangeSender _fanoutSender;
            private readonly JalveraServer _jalveraServer;

            public ServerSide()
            {
                var timerFactory = new SystemTimersTimerFactory();
                var activeObjectFactory = new StandardActiveObjectFactory(2);
                _fanoutSender = new IxrinixExchangeSender(Connection, ModelFactory, true);
                _fanoutSender.Start();
                var configManager = Env.MakeConfigManager();
                var ixrinixMeeting = Env.MakeMeeting(configManager, out var whiteboard);
                var addressBookManager = new IxrinixAddressBookManager(configManager);
                var security = new DefaultSecurity(configManager.MakeSecuritySettingsFromConfig(), new SecuritySettingsValidator(), Env.Encryption,
                    timerFactory, new LowercaseEasyToReadPasswordGenerator(6), "brioservice");
                var outputManager = Tests.Quateza.Server.MakeDebugOutputManager(1920, 1080, 1);
                var wlanInterface = new NullWlanInterface();
                Server = new QuatezaServer(outputManager, InputManager, new FakeOledDisplay(), Env.MakeRegistry(),
                    _fanoutSender, null, configManager, new RemoteSiteSource(ixrinixMeeting, addressBookManager), security, ixrinixMeeting, whiteboard,
                    null, activeObjectFactory, new ConfigAndOutputManagerPrimaryDisplaySource(outputManager, configManager),
                    new LicensedFeaturesFactory(false, false).Make(), new global::ValreTro.SystemCore.Diagnostics(null, null, false, 0, 0, 0), null,
                    new NullTouchDevManager(), new CalrevelWifi(Path.Combine(Env.DataRoot, "IxrinixWifi.xml"), 5, wlanInterface), new CalrevelWap(wlanInterface, 20),
                    null, Env.DataRoot, Env.DataRoot);
                Assert.True(Server.Startup());

                Env.DeclareJalveraQueue();
                var jalveraServiceModule = new JalveraServiceModule();
                _jalveraServer = new JalveraServer(timerFactory, Connection, ModelFactory, new EventingConsumerFactory(), activeObjectFactory, Tests.Quateza.Server.MaxQueued,
                    jalveraServiceModule, Server, ixrinixMeeting, whiteboard, addressBookManager, security, null, null, null);
                new ViewManagerComponent(jalveraServiceModule, _fanoutSender).Start();
                _jalveraServer.Start();
            }

            public void Dispose()
            {
                Server.Shutdown();
                _jalveraServer.Stop();
                _fanoutSender.Stop();
                Env.Dispose();
            }
        }

        [Fact]
        public void CommandsAreAnsweredThroughTheServer()
        {
            using (var server = new ServerSide())
            {
                var host = StartHost(out var port);
                var shown = new BlockingCollection<IxrinixInfoVisibility>();
                var touch = new IxrinixExchangeClient(Connection, ModelFactory, new QueueingConsumerFactory(), true);
                touch.Listen(new SetInfoVisibilityIxrinixExchangeMessage(v => shown.Add(v)));
                var connected = new ManualResetEvent(false);
                touch.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
                touch.Start();
                try
                {
                    Assert.True(connected.WaitOne(10000));
                    // Under Mono the server holds no inputs (see GetSourcesListsTheServersInputsInLayerOrder).
                    Assert.Equal(new[] { "Success 0 >", "Success >" }, Send(port, "GetSources", "SetInfoVisibility secondary"));
                    Assert.True(shown.TryTake(out var visibility, 10000));
                    Assert.Equal(IxrinixInfoVisibility.Secondary, visibility);
                }
                finally
                {
                    touch.Stop();
                    host.Shutdown();
                }
            }
        }

        /// <summary>
        /// Layers hold WPF colours, which Mono cannot load, so an input reaches the server's layers
        /// only where WPF is.
        /// </summary>
        [NeedsWpfFact]
        public void GetSourcesListsTheServersInputsInLayerOrder()
        {
            using (var server = new ServerSide())
            {
                var provider = new Provider();
                server.InputManager.AddInputProvider(provider);
                provider.Add(new ConnectedInput("Input A"));
                provider.Add(new ConnectedInput("Laptop>2"));
                var host = StartHost(out var port);
                try
                {
                    Assert.Equal("Success 2 1 Input%20A 2 Laptop%3E2 >", Send(port, "GetSources")[0]);
                }
                finally { host.Shutdown(); }
            }
        }

        [Fact]
        public void CommandsThatCannotRunGetTheirFailureReplies()
        {
            var host = StartHost(out var port);
            try
            {
                var replies = Send(port, "GetSourceStatus", "SwapSources 1", "NoSuchCommand 1 2", "verbose on", "NoSuchCommand", "verbose maybe");
                Assert.Equal(new[]
                {
                    "InvalidArgCount >", "InvalidArgCount >", "InvalidCommand >",
                    "verbose Success: >", "NoSuchCommand InvalidCommand: >", "verbose InvalidArgValue: >"
                }, replies);
            }
            finally { host.Shutdown(); }
        }

        [Fact]
        public void SpacesLineBreaksAndTheReplyEndSurviveEncoding()
        {
            const string value = "Input A > 50%\r\nRäume";
            var encoded = UbiSpecialCharacterEncoding.EncodeString(value);
            Assert.Equal("Input%20A%20%3E%2050%25%0D%0AR%C3%A4ume", encoded);
            Assert.Equal(value, UbiSpecialCharacterEncoding.DecodeString(encoded));
            // A '%' without two hex digits is no escape; the null marker is no encoded string.
            Assert.Equal("100%", UbiSpecialCharacterEncoding.DecodeString("100%"));
            Assert.Null(UbiSpecialCharacterEncoding.DecodeString(UbiSpecialCharacterEncoding.EncodedNullValue));
            Assert.Equal("%25NULL", UbiSpecialCharacterEncoding.EncodeString("%NULL"));
        }

        [Fact]
        public void TheApplicationExitingBroadcastStopsTheHost()
        {
            var host = StartHost(out var port);
            // Wired as 004's Program wires it: the listener is registered before Start, and its
            // handler stops the listener and the host (Program then ends the process).
            var stopped = new ManualResetEvent(false);
            var fanoutClient = new IxrinixExchangeClient(Connection, ModelFactory, new QueueingConsumerFactory(), true);
            fanoutClient.Listen(new ApplicationExitingIxrinixExchangeMessage(() =>
            {
                fanoutClient.Stop();
                if (host.IsRunning)
                    host.Shutdown();
                stopped.Set();
            }));
            var connected = new ManualResetEvent(false);
            fanoutClient.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
            var sender = new IxrinixExchangeSender(Connection, ModelFactory, true);
            try
            {
                Assert.Equal("InvalidCommand >", Send(port, "x")[0]);
                fanoutClient.Start();
                Assert.True(connected.WaitOne(10000));
                sender.Start();
                sender.SendMessage(new ApplicationExitingIxrinixExchangeMessage());

                Assert.True(stopped.WaitOne(10000));
                Assert.False(host.IsRunning);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            }
            finally
            {
                sender.Stop();
                host.Shutdown();
            }
        }
    }
}
