using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FENVAVEL.Concurrency;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.IO.PCIe;
using Calrevel.IO.Packets.Ubi;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.OLEDDisplay;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.Encoding;
using Calrevel.Quateza.Outputs;
using Calrevel.Quateza.Wifi;
using Calrevel.Registry;
using SolviVio;
using ValreTro.Net;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The server's core, behind every command of the touch UI and the external API: it owns the
    /// input providers and the layer list their inputs are shown on, the node settings, the outputs
    /// and the background, and sends the broadcasts the touch UI follows. The board, its fan and
    /// LEDs are used only when a board is present (uvioBoardController is null without one); the
    /// meeting encoder then encodes the compositor's output.
    /// </summary>
    public partial class QuatezaServer : IQuatezaServer, IHasSpareInputs
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(QuatezaServer));

        private readonly IOutputManager _outputManager;
        private readonly InputManager _inputManager;
        private readonly IOledDisplay _oledDisplay;
        private readonly IZallaVexRegistry _registry;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _ixrinixFanoutSender;
        private readonly IExchangeClient<IIxrinixFanoutExchangeListeningMessage> _ixrinixFanoutListener;
        private readonly IConfigManager _configManager;
        private readonly IRemoteSiteSource _remoteSiteSource;
        private readonly ISecurity _security;
        private readonly IIxrinixMeeting _ixrinixMeeting;
        private readonly IWhiteboard _whiteboard;
        private readonly IAppExiter _appExiter;
        private readonly IActiveObjectFactory _activeObjectFactory;
        private readonly IPrimaryDisplaySource _primaryDisplaySource;
        private readonly LicensedFeatures _licensedFeatures;
        private readonly ValreTro.SystemCore.Diagnostics _ubiDiagnostics;
        private readonly UbiPCIInterface _uvioBoardController;
        private readonly ITouchDevManager _touchDevManager;
        private readonly CalrevelWifi _calrevelWifi;
        private readonly CalrevelWap _softApManager;
        private readonly RtpOptions _rtpOptions;
        private readonly string _dataRootFolder;
        private readonly string _logoFolder;

        private readonly object _messagesLock = new object();
        private readonly List<IxrinixMessage> _ixrinixMessages = new List<IxrinixMessage>();

        private QuatezaEncoder _encoder;
        private UbiFanSpeed _fanSpeed;
        private ushort _redLedLight;
        private ushort _greenLedLight;
        private ushort _blueLedLight;
        private bool _isSoftwareUpdateRequired;

        public QuatezaServer(IOutputManager outputManager, InputManager inputManager, IOledDisplay oledDisplay, IZallaVexRegistry registry,
                             IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixFanoutSender,
                             IExchangeClient<IIxrinixFanoutExchangeListeningMessage> ixrinixFanoutListener,
                             IConfigManager configManager, IRemoteSiteSource remoteSiteSource, ISecurity security, IIxrinixMeeting ixrinixMeeting,
                             IWhiteboard whiteboard, IAppExiter appExiter, IActiveObjectFactory activeObjectFactory,
                             IPrimaryDisplaySource primaryDisplaySource, LicensedFeatures licensedFeatures,
                             ValreTro.SystemCore.Diagnostics ubiDiagnostics, UbiPCIInterface uvioBoardController, ITouchDevManager touchDevManager,
                             CalrevelWifi calrevelWifi, CalrevelWap softApManager, RtpOptions rtpOptions, string dataRootFolder, string logoFolder)
        {
            _outputManager = outputManager;
            _inputManager = inputManager;
            _oledDisplay = oledDisplay;
            _registry = registry;
            _ixrinixFanoutSender = ixrinixFanoutSender;
            _ixrinixFanoutListener = ixrinixFanoutListener;
            _configManager = configManager;
            _remoteSiteSource = remoteSiteSource;
            _security = security;
            _ixrinixMeeting = ixrinixMeeting;
            _whiteboard = whiteboard;
            _appExiter = appExiter;
            _activeObjectFactory = activeObjectFactory;
            _primaryDisplaySource = primaryDisplaySource;
            _licensedFeatures = licensedFeatures;
            _ubiDiagnostics = ubiDiagnostics;
            _uvioBoardController = uvioBoardController;
            _touchDevManager = touchDevManager;
            _calrevelWifi = calrevelWifi;
            _softApManager = softApManager;
            _rtpOptions = rtpOptions;
            _dataRootFolder = dataRootFolder;
            _logoFolder = logoFolder;

            _configurationInfo = new QuatezaConfigurationInfo { ShowInputsUponConnection = true };
        }

        #region Start / Stop

        /// <summary>
        /// True from Startup until Shutdown; the touch and API launchers keep their programs
        /// running while it is.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Sets the outputs up from the config and starts the compositor on them (false if it does
        /// not start), takes the board's inputs when there is a board, lays the layers out and shows
        /// the background. Network inputs come with StartNetworkServices.
        /// </summary>
        public bool Startup()
        {
            Log.Info("Starting the server.");

            _inputManager.InputAdded += InputManagerOnInputAdded;
            _inputManager.InputRemoved += InputManagerOnInputRemoved;
            _outputManager.OutputConfigurationChanged += OutputManagerOnOutputConfigurationChanged;
            _touchDevManager.TouchAssociationChanged += TouchDevManagerOnTouchAssociationChanged;
            _whiteboard.VisibilityChanged += WhiteboardOnVisibilityChanged;
            _calrevelWifi.StatusChanged += CalrevelWifiOnStatusChanged;
            _calrevelWifi.SignalStrengthChanged += CalrevelWifiOnSignalStrengthChanged;
            _calrevelWifi.WapFallBack += CalrevelWifiOnWapFallBack;
            StartWatchingMeeting();

            _softwareVersion = new SoftwareVersionInfoFactory(_ubiDiagnostics).Make().ToString();

            StartOutputs(_configManager.Config);
            if (!StartCompositor())
                return false;

            if (_uvioBoardController != null)
            {
                var uvioBoardInputProvider = new Inputs.Video.UvioBoardInputProvider(_uvioBoardController);
                if (!StartInputProvider(uvioBoardInputProvider, QuatezaInputType.DVI))
                    return false;
            }

            IsRunning = true;

            Relayout();
            UpdateBackground();
            return true;
        }

        /// <summary>
        /// Called once the unit has a usable IPv4 address: starts the network inputs (network
        /// projector, screen mirroring, screen projector), the meeting encoder (over the board, or
        /// the compositor alone), and the configured Wi-Fi mode. False if one of them does not start.
        /// </summary>
        public bool StartNetworkServices()
        {
            lock (_providersLock)
            {
                if (_networkServicesStarted)
                    return true;
                _networkServicesStarted = true;
            }

            Log.Info("Starting network services.");
            var config = _configManager.Config;
            var success = true;

            success &= StartInputProvider(new NetProjectorServer(this, config.NodeName), QuatezaInputType.NetworkProjector);
            success &= StartInputProvider(MakeAirplayInputProvider(), QuatezaInputType.Airplay);

            var screenProjector = new ScreenProjector.ScreenProjectorInputProvider(_security, MaxNumberOfInputs);
            ApplyScreenProjectorSettings(screenProjector, config);
            success &= StartInputProvider(screenProjector, QuatezaInputType.ScreenProjector);

            _encoder = new QuatezaEncoder();
            _encoder.setCompositor(_compositor.CompositorPointer);
            success &= _encoder.Startup(_uvioBoardController, _rtpOptions);

            ApplyWifiMode(config.Wifi, config.WAPSSID, config.WAPPassword, config.WAPChannel, config.WifiInfo);

            StartWatchingNetwork();
            ShowAddressOnOled();

            return success;
        }

        /// <summary>
        /// Called from the exiter's clean-up, before the components stop.
        /// </summary>
        public void Shutdown()
        {
            Log.Info("Shutting the server down.");
            IsRunning = false;

            _inputManager.InputAdded -= InputManagerOnInputAdded;
            _inputManager.InputRemoved -= InputManagerOnInputRemoved;
            _outputManager.OutputConfigurationChanged -= OutputManagerOnOutputConfigurationChanged;
            _touchDevManager.TouchAssociationChanged -= TouchDevManagerOnTouchAssociationChanged;
            _whiteboard.VisibilityChanged -= WhiteboardOnVisibilityChanged;
            _calrevelWifi.StatusChanged -= CalrevelWifiOnStatusChanged;
            _calrevelWifi.SignalStrengthChanged -= CalrevelWifiOnSignalStrengthChanged;
            _calrevelWifi.WapFallBack -= CalrevelWifiOnWapFallBack;
            StopWatchingMeeting();

            StopWatchingNetwork();

            // The encoder holds the compositor's pointer, so it goes first.
            if (_encoder != null)
            {
                _encoder.Shutdown();
                _encoder = null;
            }

            StopCompositor();
            StopInputProviders();
        }

        #endregion

        #region Board: fan and LEDs

        /// <summary>
        /// The board's fan; kept without a board.
        /// </summary>
        public UbiFanSpeed FanSpeed
        {
            get { return _fanSpeed; }
            set
            {
                _fanSpeed = value;
                WriteConfigPacket(p => p.FanSpeed = value);
            }
        }

        public ushort RedLEDLight
        {
            get { return _redLedLight; }
            set
            {
                _redLedLight = value;
                WriteConfigPacket(p => p.RedLEDLight = value);
            }
        }

        public ushort GreenLEDLight
        {
            get { return _greenLedLight; }
            set
            {
                _greenLedLight = value;
                WriteConfigPacket(p => p.GreenLEDLight = value);
            }
        }

        public ushort BlueLEDLight
        {
            get { return _blueLedLight; }
            set
            {
                _blueLedLight = value;
                WriteConfigPacket(p => p.BlueLEDLight = value);
            }
        }

        private void WriteConfigPacket(Action<UbiConfigPacket> change)
        {
            if (_uvioBoardController == null)
                return;

            if (!_uvioBoardController.ReadModifyWritePacket(change))
                Log.Warn("Failed to write the board's config packet.");
        }

        #endregion

        #region Software update, restart, licence

        public void SetIsSoftwareUpdateRequired(bool isSoftwareUpdateRequired)
        {
            _isSoftwareUpdateRequired = isSoftwareUpdateRequired;
            UpdateBackground();
        }

        public bool IsSoftwareUpdateRequired()
        {
            return _isSoftwareUpdateRequired;
        }

        public void IgnoreSoftwareUpdateRequired()
        {
            SetIsSoftwareUpdateRequired(false);
        }

        /// <summary>
        /// Exits through the exiter with the code the updater acts on: ExitApplication restarts this
        /// program, RebootSystem the computer, ShutdownSystem powers it down.
        /// </summary>
        public void RequestSystemRestart(RestartMode mode)
        {
            Log.Info("Restart requested: {0}", mode);
            switch (mode)
            {
                case RestartMode.ExitApplication:
                    _appExiter.RestartThisApplication();
                    break;
                case RestartMode.ShutdownSystem:
                    _appExiter.PowerDownComputer();
                    break;
                default:
                    _appExiter.RestartComputer();
                    break;
            }
        }

        public LicensedFeatures GetLicensedFeatures()
        {
            return _licensedFeatures;
        }

        /// <summary>
        /// A request for this unit's hardware with the customer's details.
        /// </summary>
        public Task<LicenseRequest> GenerateLicenseRequest(LicenseCustomerInformation customerInfo)
        {
            return Task.Run(() => new LicenseRequest
            {
                CustomerInformation = customerInfo,
                HardwareInformation = { LicensedOptions.GenerateHardwareSignature() }
            });
        }

        #endregion

        #region Messages

        public List<IxrinixMessage> GetIxrinixMessages()
        {
            lock (_messagesLock)
            {
                return new List<IxrinixMessage>(_ixrinixMessages);
            }
        }

        /// <summary>
        /// Removes the messages with this text; false if there was none.
        /// </summary>
        public bool ClearIxrinixMessage(string messageID)
        {
            List<IxrinixMessage> messages;
            lock (_messagesLock)
            {
                if (_ixrinixMessages.RemoveAll(m => m.MessageString == messageID) == 0)
                    return false;
                messages = new List<IxrinixMessage>(_ixrinixMessages);
            }

            _ixrinixFanoutSender.SendMessage(new IxrinixMessageIxrinixExchangeMessage(messages));
            return true;
        }

        #endregion
    }
}
