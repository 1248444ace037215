using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Rabbit.EventingConsumerFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Net;
using Calrevel.Net.Connector;
using Calrevel.Net.Endpoint;
using Calrevel.Net.Framing.FramerFactory;
using Calrevel.Net.PeerConnection;
using Calrevel.OLEDDisplay;
using Calrevel.Quateza;
using Calrevel.Quateza.AddressBook;
using Calrevel.Quateza.AppExiter;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.ConfigManager;
using Calrevel.Quateza.Meeting;
using Calrevel.Quateza.Meeting.Acceptors;
using Calrevel.Quateza.Meeting.Acceptors.ConnectionAcceptor;
using Calrevel.Quateza.Meeting.DrawingStatusSource;
using Calrevel.Quateza.Meeting.Peer;
using Calrevel.Quateza.Meeting.PeerVisibleConnectionInfoFactory;
using Calrevel.Quateza.Meeting.Presenter;
using Calrevel.Quateza.Meeting.RemoteGuest;
using Calrevel.Quateza.Meeting.RemoteHost;
using Calrevel.Quateza.Meeting.Viewer;
using Calrevel.Quateza.Meeting.ViewingInfo;
using Calrevel.Quateza.Meeting.WorkScheduler;
using Calrevel.Quateza.Outputs;
using Calrevel.Quateza.Security;
using Calrevel.Quateza.Security.PasswordGenerator;
using Calrevel.Quateza.Wifi;
using Calrevel.Quateza.Wifi.WlanInterface;
using Calrevel.Registry;
using ConejoCore;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Concurrency.Timer;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Wifi;
using ValreTro.Net;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.CryptoContext.Ipp;
using Xunit;

namespace Tests.Quateza
{
    /// <summary>
    /// Layers hold key frames and pixel spaces (ValreTro.Common), whose WPF colour and alignment
    /// types (PresentationCore, PresentationFramework) Mono cannot load; the tests with inputs on
    /// layers run where WPF is.
    /// </summary>
    internal sealed class NeedsWpfFactAttribute : FactAttribute
    {
        public NeedsWpfFactAttribute()
        {
            if (Type.GetType("Mono.Runtime") != null)
                Skip = "needs WPF (layers hold WPF colours)";
        }
    }

    /// <summary>
    /// The server as App.CreateDependencies builds it on a unit without board or licence (debug
    /// outputs, no touch screens, no Wi-Fi adapter), its commands sent through JALVERAClient over
    /// the broker. The exit chain ends in a recorder where App puts the exiter that ends the
    /// process. The JALVERA server takes its commands from the broker's one fixed queue, so the
    /// tests with a JALVERA server belong to one collection and do not run side by side.
    /// </summary>
    public partial class QuatezaServerTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Exiting runs where App's exiter would end the process.
        /// </summary>
        private sealed class ExitRecorder : IAppExiter
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            public Action Exiting = () => { };
            public void CompletleyExitAllApplications() { Exit("CompletleyExitAllApplications"); }
            public void RestartThisApplication() { Exit("RestartThisApplication"); }
            public void RestartComputer() { Exit("RestartComputer"); }
            public void PowerDownComputer() { Exit("PowerDownComputer"); }
            private void Exit(string call) { Exiting(); Calls.Add(call); }
        }

        private sealed class Unit : IDisposable
        {
            public readonly Server Env = new Server();
            public readonly ExitRecorder Exits = new ExitRecorder();
            public readonly QuatezaServer Server;
            public readonly InputManager InputManager = new InputManager();
            public readonly JALVERAClient Client;
            public readonly BlockingCollection<List<Tuple<Guid, Rectangle>>> InputsMoved = new BlockingCollection<List<Tuple<Guid, Rectangle>>>();
            public readonly BlockingCollection<Guid> InputRemoved = new BlockingCollection<Guid>();
            public readonly BlockingCollection<NodeSettings> NodeSettingsChanged = new BlockingCollection<NodeSettings>();
            public readonly BlockingCollection<bool> ApplicationExiting = new BlockingCollection<bool>();
            public readonly BlockingCollection<bool> WhiteboardStateChanged = new BlockingCollection<bool>();
            private readonly IxrinixExchangeSender _fanoutSender;
            private readonly IxrinixExchangeClient _fanoutListener;
            private readonly IxrinixExchangeClient _touch;
            private readonly JalveraServer _jalveraServer;

            public Unit()
            {
                var connection = Env.Connection;
                var modelFactory = Env.ModelFactory;
                var queueingConsumerFactory = new QueueingConsumerFactory();
                _fanoutSender = new IxrinixExchangeSender(connection, modelFactory, true);
                _fanoutListener = new IxrinixExchangeClient(connection, modelFactory, queueingConsumerFactory, true);
                var timerFactory = new SystemTimersTimerFactory();

                IAppExiter appExiter = new ActionPerformingAppExiter(() => { }, Exits);
                appExiter = new ActionPerformingAppExiter(() => Server.Shutdown(), appExiter);
                appExiter = new IxrinixExchangeMessageSendingAppExiter(_fanoutSender, appExiter);
                appExiter = new TimedForceExitAppExiter(appExiter, Exits, timerFactory, 10.0);
                appExiter = new SingleCallOnlyAppExiter(appExiter);

                var activeObjectFactory = new StandardActiveObjectFactory(2);
                var registry = Env.MakeRegistry();
                var ubiDiagnostics = new global::ValreTro.SystemCore.Diagnostics(null, null, false, 0, 0, 0);
                var licensedFeatures = new LicensedFeaturesFactory(false, false).Make();
                var configManager = Env.MakeConfigManager();
                var security = new DefaultSecurity(configManager.MakeSecuritySettingsFromConfig(), new SecuritySettingsValidator(), Env.Encryption,
                    timerFactory, new LowercaseEasyToReadPasswordGenerator(6), "brioservice");
                var outputManager = Tests.Quateza.Server.MakeDebugOutputManager(1920, 1080, 1);
                var touchDevManager = new NullTouchDevManager();
                var wlanInterface = new NullWlanInterface();
                var calrevelWifi = new CalrevelWifi(Path.Combine(Env.DataRoot, "IxrinixWifi.xml"), 5, wlanInterface);
                var softApManager = new CalrevelWap(wlanInterface, 20);

                var primaryDisplaySource = new ConfigAndOutputManagerPrimaryDisplaySource(outputManager, configManager);
                var addressBookManager = new IxrinixAddressBookManager(configManager);
                var ixrinixMeeting = Env.MakeMeeting(configManager, outputManager, _fanoutSender, activeObjectFactory, addressBookManager, out var whiteboard);
                var remoteSiteSource = new RemoteSiteSource(ixrinixMeeting, addressBookManager);

                var contextFinder = new ContextFinder(new IContextFactory[] { new Arc4ContextFactory(), new AESCM128HMACSHA80CryptoContextCLIFactory() });
                var rtpOptions = new RtpOptions(new RtpEncryptionOptions(false, contextFinder));

                Server = new QuatezaServer(outputManager, InputManager, new FakeOledDisplay(), registry, _fanoutSender, _fanoutListener, configManager,
                    remoteSiteSource, security, ixrinixMeeting, whiteboard, appExiter, activeObjectFactory, primaryDisplaySource,
                    licensedFeatures, ubiDiagnostics, null, touchDevManager, calrevelWifi, softApManager, rtpOptions, Env.DataRoot, Env.DataRoot);

                _touch = new IxrinixExchangeClient(connection, modelFactory, queueingConsumerFactory, true);
                _touch.Listen(new InputsMovedIxrinixExchangeMessage(m => InputsMoved.Add(m)));
                _touch.Listen(new InputRemovedIxrinixExchangeMessage(id => InputRemoved.Add(id)));
                _touch.Listen(new NodeSettingsChangedIxrinixExchangeMessage(s => NodeSettingsChanged.Add(s)));
                _touch.Listen(new ApplicationExitingIxrinixExchangeMessage(() => ApplicationExiting.Add(true)));
                _touch.Listen(new WhiteboardStateChangedIxrinixExchangeMessage(v => WhiteboardStateChanged.Add(v)));
                StartConnected(_fanoutSender.Start, _fanoutSender);
                StartConnected(_touch.Start, _touch);

                Env.DeclareJalveraQueue();
                _jalveraServer = new JalveraServer(timerFactory, connection, modelFactory, new EventingConsumerFactory(), activeObjectFactory, Tests.Quateza.Server.MaxQueued,
                    new JalveraServiceModule(), Server, ixrinixMeeting, whiteboard, addressBookManager, security, null, null, null);
                _jalveraServer.Start();
                Client = new JALVERAClient(connection, modelFactory, queueingConsumerFactory);

                Assert.True(Server.Startup());
            }

            private static void StartConnected(Action start, IConnectionChangedSource source)
            {
                var connected = new ManualResetEvent(false);
                source.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
                start();
                Assert.True(connected.WaitOne(Wait));
            }

            public T Next<T>(BlockingCollection<T> arrivals)
            {
                Assert.True(arrivals.TryTake(out var item, Wait), "no broadcast came");
                return item;
            }

            public List<QuatezaInputInfo> Inputs()
            {
                var inputs = Client.GetInputs();
                Assert.True(inputs.Success, inputs.ErrorMessage);
                return inputs.Response;
            }

            public void Dispose()
            {
                if (Server.IsRunning)
                    Server.Shutdown();
                Client.Dispose();
                _jalveraServer.Stop();
                _touch.Stop();
                _fanoutSender.Stop();
                Env.Dispose();
            }
        }

        /// <summary>
        /// One framed TCP connection of a screen projector client.
        /// </summary>
        private sealed class Link : IDisposable
        {
            private readonly IPeerConnection _peer;
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

            public Link(int port)
            {
                var connected = new BlockingCollection<IPeerConnection>();
                new TcpConnector(new TcpPeerConnectionFactory(new LengthPrefixFramerFactory()))
                    .Connect(new TcpEndpoint(new IPEndPoint(IPAddress.Loopback, port)), (r, p) => connected.Add(p));
                Assert.True(connected.TryTake(out _peer, Wait));
                Assert.NotNull(_peer);
                _peer.DataReceived += (p, d) => _received.Add(Encoding.UTF8.GetString(d));
                _peer.Start();
            }

            public void Send(string text) { _peer.SendData(Encoding.UTF8.GetBytes(text)); }
            public void Send(byte[] data) { _peer.SendData(data); }

            public string Next()
            {
                Assert.True(_received.TryTake(out var text, Wait), "no message came");
                return text;
            }

            public void Dispose() { _peer.Close(); }
        }

        /// <summary>
        /// A laptop presenting through the screen projector provider on its fixed port: admitted,
        /// then streaming H.264 over TCP, which makes its input connected; it keeps its admission
        /// alive while the test runs.
        /// </summary>
        private sealed class Laptop : IDisposable
        {
            private readonly Link _messages = new Link(50150);
            private readonly Link _video;
            private readonly Timer _alive;

            public Laptop(string id, string name)
            {
                _messages.Send(string.Format("ConnectionRequest,{0},ENC:,3.0,H264Tcp,False,{1},", id, name));
                var response = _messages.Next().Split(',');
                Assert.Equal("Accepted", response[2]);
                _alive = new Timer(_ => _messages.Send(string.Format("ConnectionAliveRequest,{0},", id)), null, 1000, 1000);

                _video = new Link(int.Parse(response[3]));
                Assert.Equal("ID1,ChangeVersionTo,2", _video.Next());
                _video.Send("MessageFollows,ID1,Success,2");
                Assert.Equal("ID1,Success,", _video.Next());
                _video.Send(BitConverter.GetBytes(0L).Concat(new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21 }).ToArray());
            }

            public void Dispose()
            {
                _alive.Dispose();
                _video.Dispose();
                _messages.Dispose();
            }
        }

        /// <summary>
        /// Two laptops presenting, "Laptop one" first; returns once the server lists both.
        /// </summary>
        private sealed class Laptops : IDisposable
        {
            private readonly Laptop _one;
            private readonly Laptop _two;

            public Laptops(Unit unit)
            {
                _one = new Laptop("C1", "Laptop one");
                WaitForInputs(unit, 1);
                _two = new Laptop("C2", "Laptop two");
                WaitForInputs(unit, 2);
            }

            public void Dispose()
            {
                _two.Dispose();
                _one.Dispose();
            }
        }

        private static List<QuatezaInputInfo> WaitForInputs(Unit unit, int count)
        {
            var deadline = DateTime.Now + Wait;
            var inputs = unit.Inputs();
            while (inputs.Count < count && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
                inputs = unit.Inputs();
            }
            Assert.Equal(count, inputs.Count);
            return inputs;
        }

        /// <summary>
        /// Lets the broadcasts of the inputs' arrival pass.
        /// </summary>
        private static void Settle(Unit unit)
        {
            while (unit.InputsMoved.TryTake(out _, TimeSpan.FromMilliseconds(500))) { }
        }

        private static Guid[] Order(Unit unit)
        {
            return unit.Inputs().OrderBy(i => i.LayerIndex).Select(i => i.InputID).ToArray();
        }

        private static void AssertMoved(Unit unit, params Guid[] shown)
        {
            Assert.Equal(shown, unit.Next(unit.InputsMoved).Select(m => m.Item1).ToArray());
        }

        [NeedsWpfFact]
        public void InputsOfScreenProjectorClientsAreListedAndReorderedByTheLayerCommands()
        {
            using (var unit = new Unit())
            {
                Assert.True(unit.Server.StartNetworkServices());
                using (new Laptops(unit))
                {
                    var inputs = unit.Inputs();
                    Assert.Equal(new[] { "Laptop one", "Laptop two" }, inputs.OrderBy(i => i.LayerIndex).Select(i => i.Name).ToArray());
                    Assert.Equal(new[] { 0, 1 }, inputs.Select(i => i.LayerIndex).OrderBy(i => i).ToArray());
                    Assert.All(inputs, i => Assert.Equal(QuatezaInputType.ScreenProjector, i.InputType));
                    var one = inputs.Single(i => i.Name == "Laptop one").InputID;
                    var two = inputs.Single(i => i.Name == "Laptop two").InputID;
                    Assert.Equal(one, unit.Client.GetInputIDByIndex(0).Response);
                    Settle(unit);

                    // Two layers side by side; each command moves them and says where they went.
                    Assert.True(unit.Client.SwapLayers(0, 1).Response);
                    Assert.Equal(new[] { two, one }, Order(unit));
                    var moved = unit.Next(unit.InputsMoved);
                    Assert.Equal(new[] { two, one }, moved.Select(m => m.Item1).ToArray());
                    Assert.Equal(new Rectangle(0, 0, 960, 1080), moved[0].Item2);

                    Assert.True(unit.Client.SetLayerIndex(1, 0).Response);
                    Assert.Equal(new[] { one, two }, Order(unit));
                    AssertMoved(unit, one, two);

                    Assert.True(unit.Client.SetLayerIndex(one, two).Response);
                    Assert.Equal(new[] { two, one }, Order(unit));
                    AssertMoved(unit, two, one);

                    Assert.True(unit.Client.RotateLayers().Response);
                    Assert.Equal(new[] { one, two }, Order(unit));
                    AssertMoved(unit, one, two);

                    // An index with no layer is refused and moves nothing.
                    Assert.False(unit.Client.SwapLayers(0, 2).Response);
                    Assert.False(unit.Client.SetLayerIndex(-1, 0).Response);
                    Assert.Equal(Guid.Empty, unit.Client.GetInputIDByIndex(2).Response);
                    Assert.Equal(new[] { one, two }, Order(unit));
                }
            }
        }

        [NeedsWpfFact]
        public void AHiddenInputLeavesTheScreenAndAForcedDisconnectRemovesIt()
        {
            using (var unit = new Unit())
            {
                Assert.True(unit.Server.StartNetworkServices());
                using (new Laptops(unit))
                {
                    var inputs = unit.Inputs();
                    var one = inputs.Single(i => i.Name == "Laptop one").InputID;
                    var two = inputs.Single(i => i.Name == "Laptop two").InputID;
                    Settle(unit);

                    Assert.True(unit.Client.ToggleInputVisibility(one).Response);
                    Assert.False(unit.Inputs().Single(i => i.InputID == one).IsVisible);
                    var moved = unit.Next(unit.InputsMoved);
                    Assert.Equal(two, moved.Single().Item1);
                    Assert.Equal(new Rectangle(0, 0, 1920, 1080), moved.Single().Item2);

                    Assert.True(unit.Client.ForceDisconnect(two).Response);
                    Assert.Equal(two, unit.Next(unit.InputRemoved));
                    Assert.Equal(new[] { one }, Order(unit));
                    Assert.False(unit.Client.ForceDisconnect(two).Response);
                }
            }
        }

        [Fact]
        public void ValidNodeSettingsAreSavedAndAnnouncedAndInvalidOnesRefusedWithTheValidatorsErrors()
        {
            using (var unit = new Unit())
            {
                var settings = unit.Client.GetNodeSettings().Response;
                settings.Name = "Room 7";
                settings.Wifi = WifiType.WifiHotspot;
                settings.WifiSSID = "Room7";
                settings.WifiPassword = "password1";
                settings.WifiChannel = 6;
                var saved = unit.Client.SetNodeSettings(settings);
                Assert.True(saved.Success, saved.ErrorMessage);
                Assert.True(saved.Response);
                Assert.Equal("Room 7", unit.Next(unit.NodeSettingsChanged).Name);
                var config = unit.Env.MakeConfigManager().Config;
                Assert.Equal(new object[] { "Room 7", "Room7", 6 }, new object[] { config.NodeName, config.WAPSSID, config.WAPChannel });

                settings.Name = "Room 8";
                settings.WifiPassword = "short";
                settings.WifiChannel = 14;
                var refused = unit.Client.SetNodeSettings(settings);
                Assert.False(refused.Success);
                Assert.Equal("fillRequiredFields8Char; invalidChannel", refused.ErrorMessage);
                Assert.Equal("Room 7", unit.Env.MakeConfigManager().Config.NodeName);
                Assert.False(unit.NodeSettingsChanged.TryTake(out _, TimeSpan.FromMilliseconds(500)));
            }
        }

        [Fact]
        public void AnUnlicensedUnitReportsItsStatusWithWhatItsProductGrants()
        {
            using (var unit = new Unit())
            {
                var status = unit.Client.GetApplicationStatus();
                Assert.True(status.Success, status.ErrorMessage);
                // The team product offers multi-site and Wi-Fi for purchase; without a licence
                // neither is on.
                var s = status.Response;
                Assert.Equal(new[] { false, false, true, true },
                    new[] { s.MultisiteEnabled, s.WifiEnabled, s.IsMultiSiteAvailableForPurchase, s.IsWifiAvailableForPurchase });
                Assert.Equal("1920x1080 60Hz 32BPP", s.CurrentOutputResolution);
                Assert.Contains(s.CurrentOutputResolution, s.SupportedOutputResolutions);
                Assert.Empty(s.LayerInfo);
            }
        }

        [Fact]
        public void EnablingTheWhiteboardIsBroadcastToTheTouchUI()
        {
            using (var unit = new Unit())
            {
                Assert.True(unit.Client.EnableWhiteboard().Response);
                Assert.True(unit.Next(unit.WhiteboardStateChanged));
            }
        }

        [Fact]
        public void ARestartRequestLeavesOnceThroughTheExitChainAsTheRequestedRestart()
        {
            using (var unit = new Unit())
            {
                Assert.True(unit.Client.RequestSystemRestart(RestartMode.RebootSystem).Response);
                Assert.Equal("RestartComputer", unit.Next(unit.Exits.Calls));
                Assert.True(unit.Next(unit.ApplicationExiting));
                Assert.False(unit.Server.IsRunning);

                // The exiter lets one exit through.
                Assert.True(unit.Client.RequestSystemRestart(RestartMode.ExitApplication).Response);
                Assert.False(unit.Exits.Calls.TryTake(out _, TimeSpan.FromSeconds(1)));
            }
        }
    }
}
