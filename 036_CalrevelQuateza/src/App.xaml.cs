/*
 * Composition root for the WPF application. The static constructor creates the data folders. The
 * startup handler then logs a banner, hooks unhandled-exception handling, initializes
 * HardwareConfig, builds the whole object graph in CreateDependencies and starts every registered
 * component through _componentManager. After that it runs _startUp and either enters service mode
 * or starts watching for it. Shutdown, dispatcher and AppDomain exceptions and the software
 * updaters all exit through one layered exiter held in _appExiter. The order of steps matters:
 * HardwareConfig must be initialized before CreateDependencies reads its flags, and the fields
 * CreateDependencies fills must exist before components, StartUp and the update check use them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Concurrency.Timer;
using FENVAVEL.Logging;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;
using ConejoCore;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Audio;
using Calrevel.Quateza.AddressBook;
using Calrevel.Quateza.AppExiter;
using Calrevel.Quateza.IxrinixIdleMonitor;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.ConfigManager;
using Calrevel.Quateza.Diagnostics;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.MessageSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.MonitorSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.NetworkSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.InputSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.SelfCheckSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.SystemSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.TouchCountSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.UvioSource;
using Calrevel.Quateza.Diagnostics.LogDataSource;
using Calrevel.Quateza.Diagnostics.LogSource;
using Calrevel.Quateza.Diagnostics.Web;
using Calrevel.Quateza.Inputs.Video;
using Calrevel.Quateza.Meeting;
using Calrevel.Quateza.Meeting.Acceptors;
using Calrevel.Quateza.Meeting.Acceptors.ConnectionAcceptor;
using Calrevel.Quateza.Meeting.DrawingStatusSource;
using Calrevel.Quateza.Meeting.PeerVisibleConnectionInfoFactory;
using Calrevel.Quateza.Meeting.Peer;
using Calrevel.Quateza.Meeting.Peer.DirectClientFactory;
using Calrevel.Quateza.Meeting.Presenter;
using Calrevel.Quateza.Meeting.RemoteGuest;
using Calrevel.Quateza.Meeting.RemoteHost;
using Calrevel.Quateza.Meeting.ViewingInfo;
using Calrevel.Quateza.Meeting.Viewer;
using Calrevel.Quateza.Meeting.WorkScheduler;
using Calrevel.Quateza.ImageManager;
using Calrevel.Quateza.Outputs;
using Calrevel.Quateza.Properties;
using Calrevel.Quateza.Remoting;
using Calrevel.Quateza.Remoting.SoftwareUpdater;
using Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource;
using Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.NetworkDownloader;
using Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.RemovableDriveRootScanner;
using Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.VersionComparer;
using Calrevel.Quateza.ServiceMode;
using Calrevel.Quateza.ServiceMode.ServiceModeLauncher;
using Calrevel.Quateza.ServiceMode.Services;
using Calrevel.Quateza.ViewManager;
using Calrevel.Quateza.Wifi;
using Calrevel.Quateza.WapPolicy;
using Calrevel.Quateza.Security;
using Calrevel.Quateza.Security.PasswordGenerator;
using Calrevel.Quateza.Wifi.WlanInterface;
using Calrevel.Quateza.ZipBuilder;
using Calrevel.IO.PCIe;
using SolviVio;
using Calrevel.Messaging;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.DiagnosticExchange.CurrentStatusSerializer;
using Calrevel.Messaging.Rabbit.EventingConsumerFactory;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.OLEDDisplay;
using Calrevel.Registry;
using Calrevel.Sys;
using Calrevel.Sys.Crypto.Encryption;
using Calrevel.Sys.FileIO;
using Calrevel.Sys.FileSerializer;
using Calrevel.Sys.FirewallManager;
using Calrevel.Sys.Console.ConsoleRunner;
using Calrevel.Sys.Information;
using Calrevel.Sys.Keyboard.KeyboardFilter;
using Calrevel.Sys.Keyboard.KeyboardHook;
using ValreTro.Audio.UbiAudioEndpointHelper;
using ValreTro.Net;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.CryptoContext.Ipp;
using ValreTro.SystemCore;

namespace Calrevel.Quateza
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
		/// <summary>
		/// Runs once, before the first use of App, so the data, license, registry, logo and
		/// snapshot folders exist before any instance code builds objects that read or write them.
		/// </summary>
		static App()
		{
			CreateDataRoots();
		}

		/// <summary>
		/// Creates each configured folder and caches its path. The license folder path is handed
		/// straight to LicensedOptions instead of being kept in a field of this class.
		/// </summary>
		private static void CreateDataRoots()
		{
			_dataRootFolder = CreateFolder(Calrevel.Config.DataRoot);
			LicensedOptions.LicensePath = CreateFolder(Calrevel.Config.LicenseFolder);
			_registryFolder = CreateFolder(Calrevel.Config.RegistryFolder);
			_logoFolder = CreateFolder(Calrevel.Config.LogoFolder);
			_snapshotsFolder = CreateFolder(Calrevel.Config.SnapshotsFolder);
		}

		/// <summary>
		/// Directory.CreateDirectory creates missing parent folders and does nothing if the folder
		/// already exists, so this is harmless on every launch. It returns its argument so creation
		/// and assignment fit in one expression. An exception here surfaces from the static
		/// constructor as a TypeInitializationException.
		/// </summary>
		private static string CreateFolder(string folder)
		{
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Builds every service in dependency order and stores the few objects later code needs in
		/// fields: _appExiter, _quatezaVersionInfo, _configManager, _config, _server, _startUp,
		/// _serviceModeLauncher, _wlanInterface and _componentManager. All senders, listeners and
		/// servers share one ConnectionInfo and one ModelFactory built from Messaging.Config.
		/// Components are only registered here; App_OnStartup starts them afterwards through
		/// _componentManager.
		/// </summary>
		private void CreateDependencies()
		{
			string messageHost = Messaging.Config.MessageHost;
			ConnectionInfo connectionInfo = new ConnectionInfo(messageHost, Messaging.Config.MessagePort, false);

			var rabbitModelFactory = new ModelFactory(Messaging.Config.MessageUser, Messaging.Config.MessagePassword);
			var rabbitQueueingConsumerFactory = new QueueingConsumerFactory();

			// Fanout
			var ixrinixFanoutSender = new IxrinixExchangeSender(connectionInfo, rabbitModelFactory, true);
			var ixrinixFanoutListener = new IxrinixExchangeClient(connectionInfo, rabbitModelFactory, rabbitQueueingConsumerFactory, true);

			var diagnosticExchangeSender = new DiagnosticExchangeSender(connectionInfo, rabbitModelFactory, true);
			var diagnosticExchangeListener = new DiagnosticExchangeClient(connectionInfo, rabbitModelFactory, rabbitQueueingConsumerFactory, true);

			var whiteBoardFanoutSender = new WhiteBoardExchangeSender(connectionInfo, rabbitModelFactory, true);
			var whiteBoardFanoutClient = new WhiteBoardExchangeClient(connectionInfo, rabbitModelFactory, rabbitQueueingConsumerFactory, true);

			var fileIo = new SystemFileIO();

			var timerFactory = new SystemTimersTimerFactory();

			// App Exiter
			var appExiter = new EnvironmentAppExiter();
			// The exiter is built as a stack of decorators, each new one wrapping the previous.
			// The bare EnvironmentAppExiter is at the bottom, with layers above it that copy the
			// RabbitMQ logs, run CleanUp, send on the Ixrinix fanout and apply a timed force exit.
			// The timed force-exit layer also receives the bare appExiter directly.
			_appExiter = new ActionPerformingAppExiter(() => CopyRabbitLogs(fileIo), appExiter);
			_appExiter = new ActionPerformingAppExiter(CleanUp, _appExiter);
			_appExiter = new IxrinixExchangeMessageSendingAppExiter(ixrinixFanoutSender, _appExiter);
			_appExiter = new TimedForceExitAppExiter(_appExiter, appExiter, timerFactory, 10.0);
			// Added last, so this single-call layer is the one every caller holding _appExiter
			// reaches first.
			_appExiter = new SingleCallOnlyAppExiter(_appExiter);

			// One active object factory is shared by the work scheduler, QuatezaServer and
			// JalveraServer.
			var activeObjectFactory = new StandardActiveObjectFactory(2);

			// Registry
			var zallaVexRegistry = new FileIoZallaVexRegistry(_registryFolder, fileIo);

			// OLEDDisplay
			IOledDisplay oledDisplay;

			// ConsoleRunner
			var consoleRunner = new ProcessConsoleRunner();

			// UvioBoard
			UbiPCIInterface uvioBoardController = HardwareConfig.UseUvioBoard ? new UbiPCIInterface() : null;

			//VDP
			var ubiDiagnostics = new ValreTro.SystemCore.Diagnostics(uvioBoardController, null, false, Settings.Default.RedLight, Settings.Default.BlueLight, Settings.Default.GreenLight);

			// version info
			var softwareVersionInfoFactory = new SoftwareVersionInfoFactory(ubiDiagnostics);
			// The version is read from the diagnostics object before the config is loaded. It is
			// logged here and later drives both the network package source and the initial-update
			// check in App_OnStartup.
			_quatezaVersionInfo = softwareVersionInfoFactory.Make();
			Log.Info("Current Version: {0}.{1}.{2}", _quatezaVersionInfo.SoftwareMajor, _quatezaVersionInfo.SoftwareMinor, _quatezaVersionInfo.SoftwareBuild);

			// ConfigManager
			IFileSerializer fileSerializer = new XmlFileSerializer(fileIo);
			// The config manager calls the outer wrapper. Every save therefore passes through the
			// backup layer before reaching the XML serializer.
			fileSerializer = new BackupCreatingFileSerializer(fileSerializer, fileIo); // Backs up the file
			var rijndaelManagedEncryption = new RijndaelManagedEncryption();
			// The config file sits under DataRoot, which the static constructor has already
			// created.
			string configFilePath = Path.Combine(Calrevel.Config.DataRoot, "IxrinixConfig.xml");
            var licensedFeaturesFactory = new LicensedFeaturesFactory(Settings.Default.TestMeeting, Settings.Default.TestWireless);
			LicensedFeatures licensedFeatures = licensedFeaturesFactory.Make();
			// _config keeps the Config read at this point. Later code such as the update check
			// reads and edits through _configManager rather than through this field.
			_configManager = new CalrevelSysSerializerConfigManager(fileSerializer, licensedFeatures, zallaVexRegistry, rijndaelManagedEncryption, configFilePath);
			_config = _configManager.Config;
			Log.Info(_config.ToString());

			// Input Manager
			var inputManager = new InputManager();

			// Security
			var securitySettings = _configManager.MakeSecuritySettingsFromConfig();
			// Security is built after the config manager because its settings come from
			// MakeSecuritySettingsFromConfig.
			var securitySettingsValidator = new SecuritySettingsValidator();
			var passwordGenerator = new LowercaseEasyToReadPasswordGenerator(6);
			var security = new DefaultSecurity(securitySettings, securitySettingsValidator, rijndaelManagedEncryption, timerFactory, passwordGenerator, "brioservice");

			// Both the OLED and the output choice depend on HardwareConfig flags, which
			// App_OnStartup initializes before calling CreateDependencies.
			MakeOledDisplay(out oledDisplay);

			//TouchDevice and OutputManager
			IOutputManager outputManager;
			ITouchDevManager touchDevManager;
			// In the motherboard case both out parameters receive the same object, which then
			// serves as output manager and touch manager at once.
			MakeOutputManagerAndTouchDevManager(_configManager.Config, out outputManager, out touchDevManager);

			//WifiController
			MakeWlanInterface(licensedFeatures);
			var ixrinixConfigFileLocation = Calrevel.Config.DataRoot + "\\IxrinixWifi.xml";
			var calrevelWifi = new CalrevelWifi(ixrinixConfigFileLocation, Settings.Default.WAPFallBackInMinutes, _wlanInterface);

			var softApManager = new CalrevelWap(_wlanInterface, Settings.Default.MaxNumberOfWapClients);
			// The drop-client policy is built unconditionally but is only registered as a
			// component when RunDropClients is set.
			var softApPolicy = new DropLowDataUseClientWapPolicy(softApManager, ixrinixFanoutSender);

			// Core Objects
			var primaryDisplaySource = new ConfigAndOutputManagerPrimaryDisplaySource(outputManager, _configManager);
			// The whiteboard is shared by the drawing status source, the meeting objects, the
			// server, the remoting, Jalvera and image components, and the idle and security
			// mediators.
			var whiteboard = new Whiteboard(outputManager, whiteBoardFanoutSender, whiteBoardFanoutClient, ixrinixFanoutSender, connectionInfo);
			var directServer = new DirectServer(connectionInfo, rabbitModelFactory, rabbitQueueingConsumerFactory, Settings.Default.MessageQueueMaxLength);
			var meetingMember = new RabbitMeetingMember();
			var workScheduler = new ActiveObjectAndThreadPoolWorkScheduler(activeObjectFactory);
			var drawingStatusSource = new IxrinixDrawingStatusSource(whiteboard);

			// Dependencies
			var peerVisibleConnectionInfo = new Nic1Then2PeerVisibleConnectionInfoFactory(Messaging.Config.MessagePortSecure);
			// The client name joins node name and serial number with a hyphen. For example, node
			// "Room1" with serial "123" gives "Room1-123".
			var directClientFactory = new ConjeoDirectClientFactory(rabbitModelFactory, rabbitQueueingConsumerFactory, directServer, peerVisibleConnectionInfo, _configManager, $"{_configManager.Config.NodeName}-{_configManager.Config.SerialNumber}");
			var viewingAndPresentingInfoFactory = new ViewingAndPresentingInfoFactory(peerVisibleConnectionInfo, whiteboard, _configManager, outputManager, primaryDisplaySource);
			var peerDirectPeerFactory = new PingingDirectClientDirectPeerFactory(directServer, directClientFactory, timerFactory, Settings.Default.MeetingSecondsBetweenPings);
			var remoteGuestFactory = new RabbitRemoteGuestFactory(peerDirectPeerFactory, timerFactory, Settings.Default.MeetingMinimumSecondsBetweenReconnects, Settings.Default.MeetingMaximumSecondsToAttemptReconnects);
			var remoteHostFactory = new RabbitRemoteHostFactory(peerDirectPeerFactory);
			var presenterFactory = new RabbitPresenterFactory(peerDirectPeerFactory);
			var viewerFactory = new RabbitViewerFactory(peerDirectPeerFactory);

			// viewingAndPresentingInfoFactory is passed twice, filling two separate parameters of
			// StateDependencies with the same object.
			StateDependencies stateDependencies = new StateDependencies(licensedFeatures.IsMultiSiteEnabled, meetingMember, workScheduler, drawingStatusSource,
										viewingAndPresentingInfoFactory, viewingAndPresentingInfoFactory, remoteGuestFactory,
										remoteHostFactory, presenterFactory, viewerFactory);
			var connectionAcceptor = new RabbitConnectionAcceptor(directServer);
			// The invitation, viewer and rejoin acceptors all share one RabbitConnectionAcceptor
			// built over the direct server.
			var invitationAcceptor = new InvitationAcceptor(connectionAcceptor);
			var viewerAcceptor = new ViewerAcceptor(connectionAcceptor);
			var rejoinMeetingAcceptor = new RejoinMeetingAcceptor(connectionAcceptor);
			var stateMachineMeeting = new StateMachineMeeting(stateDependencies, invitationAcceptor, viewerAcceptor, rejoinMeetingAcceptor);

			var addressBookManager = new IxrinixAddressBookManager(_configManager);
			var ixrinixMeeting = new IxrinixMeeting(licensedFeatures.IsMultiSiteEnabled, stateMachineMeeting, addressBookManager);
			var meetingMediator = new MeetingMediator(ixrinixMeeting, meetingMember, _configManager, whiteboard, ixrinixFanoutSender, inputManager);
			var remoteSiteSource = new RemoteSiteSource(ixrinixMeeting, addressBookManager);
			var addressBookManagerMediator = new AddressBookManagerMediator(remoteSiteSource, ixrinixFanoutSender);

			//Fin crypto context
			var arc4ContextFactory = new Arc4ContextFactory();
			var aesContextFactory = new AESCM128HMACSHA80CryptoContextCLIFactory();
			// The finder receives the ARC4 and AES context factories. RtpEncryptionOptions
			// combines it with the EncryptMeetingTraffic setting.
			var contextFinder = new ContextFinder(new IContextFactory[] { arc4ContextFactory, aesContextFactory });
			var rtpEncryptionOptions = new RtpEncryptionOptions(Settings.Default.EncryptMeetingTraffic, contextFinder);

			var rtpOptions = new RtpOptions(rtpEncryptionOptions);

			rtpOptions.SaveMeetingStream = new SaveMeetingStreamOptions(Settings.Default.SaveMeetingStream, @"C:\temp", "meeting");

			// Writes every RtpOptions property on one debug line, so the effective encryption and
			// stream-saving settings appear in the log at each start.
			Log.Debug(rtpOptions.ReportAllPropertiesSingleLine());

			IAudioEndpointManager audioEndpointManager = new AudioEndpointManager(null, null, null);
			var audioManager = new AudioManager(audioEndpointManager, _configManager, outputManager);

			// The server is built after all the objects it consumes. It receives _appExiter, so it
			// can exit through the same chain.
			_server = new QuatezaServer(outputManager, inputManager, oledDisplay, zallaVexRegistry,
									   ixrinixFanoutSender, ixrinixFanoutListener, _configManager,
									   remoteSiteSource, security, ixrinixMeeting, whiteboard,
									   _appExiter,
									   activeObjectFactory,
									   primaryDisplaySource,
										licensedFeatures, ubiDiagnostics, uvioBoardController, touchDevManager, calrevelWifi, softApManager,
									   rtpOptions, _dataRootFolder, _logoFolder);

			// Assigned only after _server exists, because the whiteboard is itself a constructor
			// argument of the server. This late delegate assignment is what links the two in both
			// directions.
			whiteboard.GetCurrentInputId = _server.GetCurrentInputID;
			var serverWatchingIxrinixIdleMonitorComponent = new ServerWatchingIxrinixIdleMonitorComponent(whiteboard, ixrinixMeeting, inputManager);
			var securityMediator = new SecurityMediator(security, ixrinixFanoutSender, serverWatchingIxrinixIdleMonitorComponent, _server, whiteboard, inputManager);

			var systemInformation = new DefaultSystemInformation();

			var outputManagerMonitorSource = new OutputManagerMonitorSource(outputManager);
			var traceQueueMessageSource = new TraceQueueMessageSource(10);
			var touchDevManagerTouchCountSource = new TouchDevManagerTouchCountSource(touchDevManager);
			var nullSelfCheckSource = new NullSelfCheckSource();
			var compositeSystemSource = new CompositeSystemSource(systemInformation, ubiDiagnostics);
			var calrevelSysInformationNetworkSource = new CalrevelSysInformationNetworkSource(systemInformation);
			var ubiSystemCoreUvioSource = new UbiSystemCoreUvioSource(ubiDiagnostics);
			var inputManagerInputSource = new InputManagerInputSource(inputManager, 10);
			// The compound builder gathers system, network, monitor, message, touch, self-check,
			// UVIO and input status. The diagnostic exchange component and the web diagnostic
			// component share it.
			var compoundCurrentStatusBuilder = new CompoundCurrentStatusBuilder(10, compositeSystemSource, calrevelSysInformationNetworkSource, outputManagerMonitorSource,
				traceQueueMessageSource, touchDevManagerTouchCountSource, nullSelfCheckSource, ubiSystemCoreUvioSource, inputManagerInputSource);
			var xmlCurrentStatusSerializer = new XmlCurrentStatusSerializer();
			var exchangeMessageDiagnosticComponent =
				new ExchangeMessageDiagnosticComponent(compoundCurrentStatusBuilder, diagnosticExchangeSender,
													   diagnosticExchangeListener);

			var eventingConsumerFactory = new EventingConsumerFactory();
			var jalveraServiceModule = new JalveraServiceModule();

			// Software updates
			string updateFolder = @"C:\Applications\NewUpdate";
			var networkDownloader = new AzureNetworkDownloader(Settings.Default.StorageConnectionString, Settings.Default.StorageShareName, Settings.Default.VersionUri);
			var versionComparer = new StringVersionComparer();
			var networkPackageSource = new NetworkPackageSource(networkDownloader, versionComparer, _quatezaVersionInfo);
			// The network and USB updaters differ only in their package source. Both write into
			// updateFolder and both receive the shared exiter chain and fanout sender.
			var networkSoftwareUpdater = new PackageSourceSoftwareUpdater(updateFolder, networkPackageSource, _appExiter, ixrinixFanoutSender);
			var removableDriveRootScanner = new DriveInfoRemovableDriveRootScanner();
			var usbPackageSource = new UsbPackageSource(removableDriveRootScanner, fileIo);
			var usbSoftwareUpdater = new PackageSourceSoftwareUpdater(updateFolder, usbPackageSource, _appExiter, ixrinixFanoutSender);
			// The batch file is BatchUpdate.zip directly inside updateFolder.
			string batchUpdateFilePath = string.Format("{0}\\{1}", updateFolder, "BatchUpdate.zip");
			var vinculumDirectSoftwareUpdater = new SaveRestartDirectSoftwareUpdater(batchUpdateFilePath, fileIo, _appExiter);

			var quatezaRemotingComponent = new QuatezaRemotingComponent(directServer, whiteboard);
			var jalveraServer = new JalveraServer(timerFactory, connectionInfo, rabbitModelFactory, eventingConsumerFactory, activeObjectFactory, Settings.Default.MessageQueueMaxLength,
										  jalveraServiceModule, _server, ixrinixMeeting, whiteboard, addressBookManager, security, networkSoftwareUpdater, usbSoftwareUpdater, vinculumDirectSoftwareUpdater);
			var viewManagerComponent = new ViewManagerComponent(jalveraServiceModule, ixrinixFanoutSender);
			var packageZipBuilder = new PackageZipBuilder();
			var firewallManager = new NetshFirewallManager(consoleRunner);
			// Application logs and RabbitMQ logs are merged into one log source for web
			// diagnostics. Dump files with the .dmp extension are read from the same logs folder
			// as the application logs.
			var appLogSource = new FileIoLogSource(fileIo, GetLogsPath(), ".log", true);
			var rabbitLogSource = new FileIoLogSource(fileIo, GetRabbitMqLogsPath(), ".log", false);
			var logSource = new CompositeLogSource(appLogSource, rabbitLogSource);
			var dumpFileLogDataSource = new FileIoLogDataSource(fileIo, GetLogsPath(), ".dmp", true);
			// The web diagnostic name joins node name and serial number with an underscore, for
			// example "Room1_123". The messaging client name above uses a hyphen instead.
			var owinWebDiagnosticComponent = new OwinWebDiagnosticComponent($"{_configManager.Config.NodeName}_{_configManager.Config.SerialNumber}", Settings.Default.DiagnosticWebServerPort, firewallManager,
																			compoundCurrentStatusBuilder, xmlCurrentStatusSerializer, packageZipBuilder, logSource, dumpFileLogDataSource,
																			usbSoftwareUpdater, uvioBoardController);

			var hardCodedServices = new HardCodedServices(consoleRunner, _appExiter, usbSoftwareUpdater, _server, zallaVexRegistry, _dataRootFolder);
			var keyboardHook = new Win32KeyboardHook();
			// The filter sits on a Win32 keyboard hook and is given a code string and a key array
			// holding NumLock. The service mode launcher built from it opens the service window
			// with the hard-coded services.
			var keyboardFilter = new PasswordKeyboardFilter(keyboardHook,
															"<unlock-code>", new[] { System.Windows.Forms.Keys.NumLock });
			var serviceWindow = new ServiceWindow(hardCodedServices);
			_serviceModeLauncher = new KeyboardFilterServiceModeLauncher(keyboardFilter, ixrinixFanoutSender, serviceWindow);
            var imageManagerComponent = new ImageManagerComponent(fileIo, packageZipBuilder, jalveraServiceModule, whiteboard, whiteBoardFanoutSender, _snapshotsFolder);

			// StartUp is only constructed here. App_OnStartup calls its Start method after all
			// components have started.
			_startUp = new StartUp(_server, outputManager, consoleRunner, oledDisplay, zallaVexRegistry, _appExiter, diagnosticExchangeSender);

			// Captured by both Direct Server lambdas below. The start action assigns it and the
			// stop action reads it, so stopping relies on start having run first.
			ITimer directServerTimer = null;

			// Registers plain start and stop pairs, wrapped by MakeComponent, alongside objects
			// that are components themselves. The Output Manager and OLED Display entries have
			// only a stop action, which disposes them.
			_componentManager = new ComponentManager(
				MakeComponent("Ixrinix Fanout Sender", ixrinixFanoutSender.Start, ixrinixFanoutSender.Stop),
				MakeComponent("Ixrinix Fanout Listener", ixrinixFanoutListener.Start, ixrinixFanoutListener.Stop),
				MakeComponent("Diagnostic Exchange Sender", diagnosticExchangeSender.Start, diagnosticExchangeSender.Stop),
				MakeComponent("Diagnostic Exchange Listener", diagnosticExchangeListener.Start, diagnosticExchangeListener.Stop),
				MakeComponent("Whiteboard Fanout Sender", whiteBoardFanoutSender.Start, whiteBoardFanoutSender.Stop),
				MakeComponent("Whiteboard Fanout Client", whiteBoardFanoutClient.Start, whiteBoardFanoutClient.Stop),
				MakeComponent("Output Manager", null, () => outputManager.Dispose()),
				MakeComponent("OLED Display", null, () => oledDisplay.Dispose()),
				quatezaRemotingComponent,
				MakeComponent("Direct Server", () =>
				                               {
				                               	directServer.Start();
				                               	// Starts a repeating timer with interval argument
				                               	// 60. Each tick flushes pending direct-server
				                               	// messages older than the cutoff, which is the local
				                               	// DateTime.Now minus ten minutes.
				                               	directServerTimer = timerFactory.StartNewTimer(60, repeat: true, t =>
				                               		                                              {
				                               		                                              	directServer.FlushPendingMessagesOlderThan(DateTime.Now.AddMinutes(-10.0));
				                               		                                              });
				                               }, () =>
				                                  {
				                                  	// The timer is stopped before the direct server, so
				                                  	// no flush tick runs against a stopped server.
				                                  	directServerTimer.Stop();
				                                  	directServer.Stop();
				                                  }),
				exchangeMessageDiagnosticComponent,
				owinWebDiagnosticComponent,
				security,
				serverWatchingIxrinixIdleMonitorComponent,
				securityMediator,
                meetingMediator,
				addressBookManagerMediator,
				ixrinixMeeting,
				MakeComponent("WLAN Interface", () => _wlanInterface.Intialize(), () => _wlanInterface.Dispose()),
				audioManager,
				MakeComponent("JALVERA Server", jalveraServer.Start, jalveraServer.Stop),
                imageManagerComponent,
                viewManagerComponent,
				MakeComponent("Disable SMBv1", () => DisableSMBv1(), null)
				);
			// AddComponent registers the drop-client policy after construction, and only when the
			// RunDropClients setting is true.
			if (Settings.Default.RunDropClients)
			{
				_componentManager.AddComponent(softApPolicy);
			}
		}

		/// <summary>
		/// Fixed logs folder. It is the application log source, the dump source, and the
		/// destination for RabbitMQ log copies made on exit.
		/// </summary>
		private static string GetLogsPath()
		{
			return @"C:\logs";
		}

		/// <summary>
		/// Resolves to RabbitMQ\log under the current user's roaming AppData folder. The same path
		/// feeds the RabbitMQ log source and CopyRabbitLogs.
		/// </summary>
		private static string GetRabbitMqLogsPath()
		{
			var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			return Path.Combine(applicationData, "RabbitMQ", "log");
		}

		/// <summary>
		/// Replaces a null start or stop with an empty delegate, so ComponentAdapter always gets
		/// callable actions. For example, "Output Manager" passes a null start and "Disable SMBv1"
		/// passes a null stop.
		/// </summary>
		private IComponent MakeComponent(string name, Action start, Action stop)
		{
			if (start == null)
			{
				start = delegate
				{
				};
			}
			if (stop == null)
			{
				stop = delegate
				{
				};
			}
			return new ComponentAdapter(name, start, stop);
		}

		/// <summary>
		/// Startup event handler. Any exception in the steps below, including the explicit one
		/// thrown when StartUp fails, lands in the catch block, which restarts the whole computer.
		/// If the failure came before CreateDependencies assigned _appExiter, a fresh
		/// EnvironmentAppExiter performs the restart.
		/// </summary>
		private void App_OnStartup(object sender, StartupEventArgs e)
		{
			try
			{
				string versionHeader = Environment.NewLine
					+ Environment.NewLine
					+ "======================         ||||||  " + Environment.NewLine
					+ "======================         ||   || " + Environment.NewLine
					+ "======================         ||||||  " + Environment.NewLine
					+ "======================         ||   || " + Environment.NewLine
					+ "======================         ||||||  " + Environment.NewLine
					+ Environment.NewLine;
				versionHeader += "======================Application Starting Up.=====================";

				Log.Info(versionHeader);

				// Hooked before dependencies are built, so unhandled exceptions from any thread
				// during construction and startup are logged and routed to a restart.
				AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

				// Must precede CreateDependencies, which reads UseUvioBoard, UseOledDisplay and
				// UseUvioBoardForOutput.
				HardwareConfig.Initialize(Settings.Default.TestDVI);
				
				Log.Info(HardwareConfig.ToString());

				LogMaxThreadCount();

				CreateDependencies();

				// Requires CreateDependencies to have filled _componentManager.
				_componentManager.StartupAllComponents();

				// Set up after the components start and handed the shared exiter chain.
				WatchForOutOfMemoryExceptionsAndRebootIfSeen();
				// Depends on _server, _quatezaVersionInfo and _configManager, all filled by
				// CreateDependencies.
				SetIsSoftwareUpdateRequiredAndSaveActivationFlagIfV2(_server, _quatezaVersionInfo, _configManager);

				// A false result is turned into an exception, so it reaches the catch block and
				// triggers a computer restart rather than an application restart.
				bool startedUp = _startUp.Start();
				if (!startedUp)
				{
					Log.Fatal("Start up failed, exiting...");
					throw new Exception("Failed to start up");
				}

				// With StartInServiceMode set, service mode is entered at once. Otherwise the
				// launcher only starts monitoring for a request to enter it.
				if (Settings.Default.StartInServiceMode)
				{
					_serviceModeLauncher.EnterServiceMode();
				}
				else
				{
					_serviceModeLauncher.StartMonitoring();
				}
			}
			catch (Exception e1)
			{
				Log.Fatal(e1, "Error during start up. Rebooting machine.");
				(_appExiter ?? new EnvironmentAppExiter()).RestartComputer();
			}
		}

		/// <summary>
		/// Logs the thread pool's maximum worker and I/O completion thread counts once at startup.
		/// </summary>
		private static void LogMaxThreadCount()
		{
			int worker;
			int completionPorts;
			ThreadPool.GetMaxThreads(out worker, out completionPorts);

			Log.Info("Max number of thread pool threads: {0}. Max IO Completion Port Threads: {1}", worker, completionPorts);
		}

		[HandleProcessCorruptedStateExceptions]
		private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			// The try/finally makes sure the restart in HandleUnhandledException runs even if
			// logging itself throws.
			try
			{
				// ExceptionObject is typed as object and is not always an Exception. Non-exception
				// values are logged through their string form instead.
				var exception = unhandledExceptionEventArgs.ExceptionObject as Exception;
				if (exception != null)
				{
					Log.Fatal(exception, "Unhandled App Domain exception");
				}
				else
				{
					Log.Fatal("Unhandled App Domain (non-exception type): {0}", unhandledExceptionEventArgs.ExceptionObject);
				}
			}
			finally
			{
				HandleUnhandledException();
			}
		}

		/// <summary>
		/// Uses the real device when HardwareConfig.UseOledDisplay is set and a fake otherwise,
		/// logging which one was chosen.
		/// </summary>
		private void MakeOledDisplay(out IOledDisplay oledDisplay)
		{
			if (HardwareConfig.UseOledDisplay)
			{
				Log.Info("Using real OLED Display.");
				oledDisplay = new Calrevel.OLEDDisplay.OLEDDisplay();
			}
			else
			{
				Log.Info("Using fake OLED Display.");
				oledDisplay = new FakeOledDisplay();
			}
		}

		/// <summary>
		/// The cases are checked in order: UseDebugResolution takes precedence over
		/// UseUvioBoardForOutput, even when both are true. Only the motherboard case returns a real
		/// touch manager, and there the same object fills both out parameters. The other two cases
		/// get a NullTouchDevManager.
		/// </summary>
		private void MakeOutputManagerAndTouchDevManager(Config configFile, out IOutputManager outputManager, out ITouchDevManager touchDevManager)
		{
			if (Settings.Default.UseDebugResolution)
			{
				Log.Info("Using an OutputManagerDebug for output.");

				outputManager = new OutputManagerDebug(Settings.Default.DebugResolutionX, Settings.Default.DebugResolutionY, Settings.Default.DebugResolutionOutputs);
				
				touchDevManager = new NullTouchDevManager();
			}
			else if (HardwareConfig.UseUvioBoardForOutput)
			{
				Log.Info("Using an OutputManagerUbiBoard for output.");

				outputManager = new OutputManagerUbiBoard();
				touchDevManager = new NullTouchDevManager();
			}
			else
			{
				Log.Info("Using an OutputManagerMotherboard for output.");

				// The resolution limits and re-init interval come from settings, while
				// MonitorArrangementMode comes from the config file passed in.
				var outputManagerMotherboard = new OutputManagerMotherboard(Settings.Default.MaxOutputResolutionX, Settings.Default.MaxOutputResolutionY,configFile.MonitorArrangementMode, Settings.Default.OutputReInitTimerSeconds);
				
				outputManager = outputManagerMotherboard;
				touchDevManager = outputManagerMotherboard;
			}
		}

		/// <summary>
		/// The license decides the interface: a real WlanInterface when Wi-Fi is licensed,
		/// otherwise a NullWlanInterface. _wlanInterface is never left null after this method.
		/// </summary>
		private void MakeWlanInterface(LicensedFeatures licensedFeatures)
		{
			if (licensedFeatures.IsWifiEnabled)
			{
				_wlanInterface = new WlanInterface();
			}
			else
			{
				_wlanInterface = new NullWlanInterface();
			}
		}

		/// <summary>
		/// Gives the watcher the shared exiter chain, so a restart it triggers passes through the
		/// same cleanup layers as any other exit.
		/// </summary>
		private void WatchForOutOfMemoryExceptionsAndRebootIfSeen()
		{
			var traceQueueOutOfMemoryWatcher = new TraceQueueOutOfMemoryWatcher(_appExiter);
			traceQueueOutOfMemoryWatcher.RestartWhenOutOfMemoryExceptionIsWrittenToLog();
		}

		/// <summary>
		/// Builds count as prerelease when SoftwareMajor is below 1. For major 1 or higher with
		/// CheckForInitialSoftwareUpdate true, the edit clears the flag and the delegate returns
		/// true. Otherwise it returns false and the flag is left as it is. An update is required
		/// only for prerelease builds with the flag set. Worked cases: major 0 with the flag true
		/// gives required; major 2 with the flag true clears it and gives not required.
		/// </summary>
		private void SetIsSoftwareUpdateRequiredAndSaveActivationFlagIfV2(QuatezaServer server,
			SoftwareVersionInfo versionInfo,
			IConfigManager configManager)
		{
			bool isPrereleaseBuild = versionInfo.SoftwareMajor < 1;

			Config config = configManager.EditConfig(editableConfig =>
			{
				if (!IsV2SoftwareOrGreaterAndActivatinFlagIsTrue(isPrereleaseBuild, editableConfig.CheckForInitialSoftwareUpdate))
				{
					return false;
				}

				editableConfig.CheckForInitialSoftwareUpdate = false;
				return true;
			});

			// Computed from the Config that EditConfig returns, so it reflects the flag after any
			// clearing above.
			bool isSoftwareUpdateRequired = config.CheckForInitialSoftwareUpdate && isPrereleaseBuild;
			server.SetIsSoftwareUpdateRequired(isSoftwareUpdateRequired);
		}

		/// <summary>
		/// True only when the build is not prerelease and the flag is set. For example, major 2
		/// with the flag true gives true, and major 0 gives false whatever the flag.
		/// </summary>
		private bool IsV2SoftwareOrGreaterAndActivatinFlagIsTrue(bool isPrereleaseBuild,
			bool checkForInitialSoftwareUpdate)
		{
			return !isPrereleaseBuild && checkForInitialSoftwareUpdate;
		}

		/// <summary>
		/// Runs inside the exiter chain. Each RabbitMQ log is copied into the logs folder with a
		/// "lastRestart_" prefix, so "rabbit.log" becomes "lastRestart_rabbit.log". A failed copy
		/// is logged at debug level and skipped, so the remaining files are still copied.
		/// </summary>
		private void CopyRabbitLogs(IFileIO fileIo)
		{
			IEnumerable<string> files = fileIo.GetAllFilesInFolder(GetRabbitMqLogsPath());
			foreach (string file in files)
			{
				try
				{
					fileIo.Copy(file, Path.Combine(GetLogsPath(), $"lastRestart_{Path.GetFileName(file)}"));
				}
				catch (Exception e)
				{
					Log.Debug("Unable to copy '{0}' : {1}", file, e.Message);
				}
			}
		}

		/// <summary>
		/// Runs as the start action of the "Disable SMBv1" component. It writes the SMB1 value 0
		/// under the LanmanServer parameters key in HKEY_LOCAL_MACHINE, which needs write access to
		/// that registry hive.
		/// </summary>
		private void DisableSMBv1()
		{
			var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
			registryKey.SetValue("SMB1", 0);
		}

		/// <summary>
		/// Called from the exiter chain. The null checks cover exits before CreateDependencies
		/// assigned the server. The server and the WLAN interface are shut down before the
		/// registered components.
		/// </summary>
		private void CleanUp()
		{
			if (_server != null)
			{
				_server.Shutdown();
			}

			if (_wlanInterface != null)
			{
				_wlanInterface.Shutdown();
			}

			_componentManager.ShutdownAllComponents();
		}

		#region Overrides of Application

		/// <summary>
		/// Every normal WPF exit is turned into an application restart through the shared exiter
		/// chain.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			Log.Trace("Called OnExit");

			_appExiter.RestartThisApplication();
		}

		#endregion

		/// <summary>
		/// Dispatcher exceptions are logged and then take the same restart path as AppDomain
		/// exceptions.
		/// </summary>
		private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Log.Fatal(e.Exception, "Unhandled Dispatcher Exception");

			HandleUnhandledException();
		}

		/// <summary>
		/// Shared by both unhandled-exception handlers, so both end in an application restart
		/// through _appExiter.
		/// </summary>
		private void HandleUnhandledException()
		{
			_appExiter.RestartThisApplication();
		}

		/// <summary>
		/// Static folder paths set by the static constructor before any instance exists. Instance
		/// code reads them when building services.
		/// </summary>
		private static string _dataRootFolder;
		private static string _registryFolder;
		private static string _logoFolder;
		/// <summary>
		/// One static TraceQueue is used by both static and instance members for all logging in
		/// this class.
		/// </summary>
		private static readonly TraceQueue Log = new TraceQueue(typeof(App));

		private StartUp _startUp;
		private QuatezaServer _server;
		/// <summary>
		/// Holds only the outermost layer of the exiter chain built in CreateDependencies.
		/// </summary>
		private IAppExiter _appExiter;
		private Calrevel.Quateza.ServiceMode.IServiceModeLauncher _serviceModeLauncher;

		private SoftwareVersionInfo _quatezaVersionInfo;
		private Config _config;
		private IConfigManager _configManager;
		private ComponentManager _componentManager;
		private IWlanInterface _wlanInterface;
		/// <summary>
		/// Snapshots folder created by the static constructor and handed to ImageManagerComponent.
		/// </summary>
		private static string _snapshotsFolder;
	}
}
