using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Quateza;
using Calrevel.Quateza.AddressBook;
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
using ConejoCore;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Concurrency.Timer;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Registry;
using Calrevel.Sys;
using Calrevel.Sys.Crypto.Encryption;
using Calrevel.Sys.FileIO;
using Calrevel.Sys.FileSerializer;
using FENVAVEL.Inputs;

namespace Tests.Quateza
{
    /// <summary>
    /// Builds the server's parts the way App.CreateDependencies does, over a temporary data folder.
    /// </summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// The length limit the server's queues are declared with (MessageQueueMaxLength).
        /// </summary>
        public const int MaxQueued = 50;

        public readonly string DataRoot = Path.Combine(Path.GetTempPath(), "quateza-" + Guid.NewGuid().ToString("N"));
        public readonly SystemFileIO FileIo = new SystemFileIO();
        public readonly RijndaelManagedEncryption Encryption = new RijndaelManagedEncryption();
        public readonly ConnectionInfo Connection = new ConnectionInfo(Calrevel.Messaging.Config.MessageHost, Calrevel.Messaging.Config.MessagePort, false);
        public readonly ModelFactory ModelFactory = new ModelFactory(Calrevel.Messaging.Config.MessageUser, Calrevel.Messaging.Config.MessagePassword);

        public Server()
        {
            // The data folder with its registry folder, as App makes them.
            Directory.CreateDirectory(Path.Combine(DataRoot, "Registry"));
        }

        public string ConfigFile => Path.Combine(DataRoot, "IxrinixConfig.xml");

        public FileIoZallaVexRegistry MakeRegistry()
        {
            return new FileIoZallaVexRegistry(Path.Combine(DataRoot, "Registry"), FileIo);
        }

        public CalrevelSysSerializerConfigManager MakeConfigManager()
        {
            IFileSerializer fileSerializer = new XmlFileSerializer(FileIo);
            fileSerializer = new BackupCreatingFileSerializer(fileSerializer, FileIo);
            var licensedFeatures = new LicensedFeaturesFactory(false, false).Make();
            return new CalrevelSysSerializerConfigManager(fileSerializer, licensedFeatures, MakeRegistry(), Encryption, ConfigFile);
        }

        /// <summary>
        /// The whiteboard and the meeting (not started), wired as App.CreateDependencies wires them.
        /// </summary>
        public IxrinixMeeting MakeMeeting(IConfigManager configManager, out IWhiteboard whiteboard)
        {
            return MakeMeeting(configManager, MakeDebugOutputManager(1920, 1080, 1), new IxrinixExchangeSender(Connection, ModelFactory, true),
                new StandardActiveObjectFactory(2), new IxrinixAddressBookManager(configManager), out whiteboard);
        }

        /// <summary>
        /// The whiteboard and the meeting (not started) over the server's own output manager, fanout
        /// sender, active objects and address book, as App.CreateDependencies shares them.
        /// </summary>
        public IxrinixMeeting MakeMeeting(IConfigManager configManager, IOutputManager outputManager, IxrinixExchangeSender fanoutSender,
            IActiveObjectFactory activeObjectFactory, IxrinixAddressBookManager addressBookManager, out IWhiteboard whiteboard)
        {
            var queueingConsumerFactory = new QueueingConsumerFactory();
            var timerFactory = new SystemTimersTimerFactory();
            whiteboard = (IWhiteboard)MakeInternal("Calrevel.Quateza.Common.Whiteboard", outputManager, new WhiteBoardExchangeSender(Connection, ModelFactory, true),
                new WhiteBoardExchangeClient(Connection, ModelFactory, queueingConsumerFactory, true), fanoutSender, Connection);
            var directServer = new DirectServer(Connection, ModelFactory, queueingConsumerFactory, MaxQueued);
            var meetingMember = new RabbitMeetingMember();
            var peerVisibleConnectionInfo = new Nic1Then2PeerVisibleConnectionInfoFactory(Calrevel.Messaging.Config.MessagePortSecure);
            var directClientFactory = (IDirectClientFactory)MakeInternal("Calrevel.Quateza.Meeting.Peer.DirectClientFactory.ConjeoDirectClientFactory",
                ModelFactory, queueingConsumerFactory, directServer, peerVisibleConnectionInfo, configManager, "unit");
            var primaryDisplaySource = new ConfigAndOutputManagerPrimaryDisplaySource(outputManager, configManager);
            var viewingAndPresentingInfoFactory = new ViewingAndPresentingInfoFactory(peerVisibleConnectionInfo, whiteboard, configManager, outputManager, primaryDisplaySource);
            var peerFactory = new PingingDirectClientDirectPeerFactory(directServer, directClientFactory, timerFactory, 5);
            var stateDependencies = new StateDependencies(false, meetingMember, new ActiveObjectAndThreadPoolWorkScheduler(activeObjectFactory),
                new IxrinixDrawingStatusSource(whiteboard), viewingAndPresentingInfoFactory, viewingAndPresentingInfoFactory,
                new RabbitRemoteGuestFactory(peerFactory, timerFactory, 5, 60), new RabbitRemoteHostFactory(peerFactory),
                new RabbitPresenterFactory(peerFactory), new RabbitViewerFactory(peerFactory));
            var connectionAcceptor = new RabbitConnectionAcceptor(directServer);
            var stateMachineMeeting = new StateMachineMeeting(stateDependencies, new InvitationAcceptor(connectionAcceptor),
                new ViewerAcceptor(connectionAcceptor), new RejoinMeetingAcceptor(connectionAcceptor));
            return new IxrinixMeeting(false, stateMachineMeeting, addressBookManager);
        }

        /// <summary>
        /// Declares the JALVERA server's fixed queue with the server's arguments: its worker declares
        /// the queue asynchronously, so a test declares it first to publish no command before it exists.
        /// </summary>
        public void DeclareJalveraQueue()
        {
            var model = ModelFactory.MakeModel(Connection);
            model.QueueDeclare("jalvera_server_queue", false, false, false, new Dictionary<string, object> { { "x-max-length", MaxQueued } });
            ModelFactory.ReleaseModel(model);
        }

        /// <summary>
        /// The output manager App makes with UseDebugResolution (an internal class).
        /// </summary>
        public static IOutputManager MakeDebugOutputManager(int width, int height, int outputs)
        {
            var type = typeof(InputManager).Assembly.GetType("Calrevel.Quateza.Outputs.OutputManagerDebug");
            return (IOutputManager)Activator.CreateInstance(type, width, height, outputs);
        }

        /// <summary>
        /// An internal server class, built with its constructor's arguments.
        /// </summary>
        public static object MakeInternal(string typeName, params object[] args)
        {
            var type = typeof(InputManager).Assembly.GetType(typeName);
            return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try { Directory.Delete(DataRoot, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A source device: connected from the start, delivering what Push gives it.
    /// </summary>
    class ConnectedInput : H264InputBase
    {
        public ConnectedInput(string name)
        {
            Name = name;
            IsInputConnected = true;
        }

        public void Push(int bytes)
        {
            Push(new MediaData { Media = new byte[bytes] });
        }

        public void Push(MediaData media)
        {
            OnMediaEvent(media);
        }
    }

    /// <summary>
    /// An input provider whose inputs come and go as the test says.
    /// </summary>
    class Provider : IInputProvider
    {
        private readonly List<IInput> _inputs = new List<IInput>();

        public event InputAddedHandler InputAdded = delegate { };
        public event InputRemovedHandler InputRemoved = delegate { };

        public string Password { get; private set; }
        public bool IsRunning => true;
        public bool AllowNewInputs { get; set; }

        public void Add(IInput input)
        {
            lock (_inputs) _inputs.Add(input);
            InputAdded(this, input);
        }

        public void Remove(IInput input)
        {
            lock (_inputs) _inputs.Remove(input);
            InputRemoved(this, input);
        }

        public IEnumerable<IInput> GetCurrentInputs()
        {
            lock (_inputs) return _inputs.ToArray();
        }

        public void SetPassword(string password) { Password = password; }
        public bool Startup() => true;
        public void Shutdown() { }
        public void SetName(string name) { }
        public void AddMembershipIntoMGrp(IPAddress groupAddress) { }
        public void DropMembershipFromMGrp(IPAddress groupAddress) { }
    }
}
