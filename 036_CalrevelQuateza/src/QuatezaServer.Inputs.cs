using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using FENVAVEL.Concurrency;
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.Airplay;
using FENVAVEL.Inputs.Airplay.AirplayInput;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device.State;
using FENVAVEL.Inputs.Airplay.MacAddressProvider;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.ExternallyControlledConnectionFactory;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.MirroringDataParser;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.M360Observer;
using FENVAVEL.Inputs.MediaFilePlayer;
using Fix.Jalvera.Quateza;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.ScreenProjector;
using Mirroring360.Sdk;
using ValreTro.Common;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The inputs: the providers that find them, and the layer list they are shown on. A layer's
    /// index in the list is its input's LayerIndex; the visible layers take the slots of the layout
    /// for their number, in list order. Key frames and pixel spaces (ValreTro.Common) hold WPF
    /// types, so outside the layers themselves they are only used in LayOutLayers and
    /// LayerLocations, which run once a layer exists.
    /// </summary>
    public partial class QuatezaServer
    {
        /// <summary>
        /// The most layers a one-output layout shows; providers take no more inputs than this.
        /// </summary>
        private const int MaxNumberOfInputs = 5;

        private readonly object _providersLock = new object();
        private readonly Dictionary<IInputProvider, QuatezaInputType> _providers = new Dictionary<IInputProvider, QuatezaInputType>();
        private readonly List<IActiveObject> _activeObjects = new List<IActiveObject>();
        private bool _networkServicesStarted;
        private NetworkChange _networkChange;

        private readonly object _layersLock = new object();
        private readonly List<QuatezaLayer> _layers = new List<QuatezaLayer>();
        private readonly Dictionary<Guid, QuatezaInputType> _inputTypes = new Dictionary<Guid, QuatezaInputType>();
        private int _lastLayerId;
        private Guid? _forcedInputId;
        private bool _isSrcDuplicated;
        private PrimaryDisplay? _primaryDisplayOverride;

        private readonly QuatezaConfigurationInfo _configurationInfo;

        /// <summary>
        /// Configures the display to show the diagnostic information of the inputs.
        /// </summary>
        public bool ShowDiagInfoOnInputs { get; set; }

        #region Input providers

        /// <summary>
        /// Starts the provider under the unit's name and hands it to the input manager, which
        /// passes its inputs on to InputManagerOnInputAdded.
        /// </summary>
        private bool StartInputProvider(IInputProvider provider, QuatezaInputType inputType)
        {
            if (!provider.Startup())
            {
                Log.Error("Failed to start the {0} input provider.", inputType);
                return false;
            }

            provider.SetName(_configManager.Config.NodeName);
            lock (_providersLock)
            {
                provider.AllowNewInputs = !_forcedInputId.HasValue;
                _providers.Add(provider, inputType);
            }

            _inputManager.AddInputProvider(provider);
            Log.Info("Started the {0} input provider.", inputType);
            return true;
        }

        /// <summary>
        /// The screen-mirroring receiver: the receiver SDK's callbacks on one active object, the
        /// inputs' commands and events on two more.
        /// </summary>
        private AirplayInputProvider MakeAirplayInputProvider()
        {
            var connectionManager = new ObserverConnectionManager(new DirectExternallyControlledConnectionFactory(), MaxNumberOfInputs, new StandardMirroringDataParser());
            var server = new M360Server(new M360Sdk(), connectionManager, new SingleThreadedM360Observer(MakeActiveObject("Mirroring receiver"), connectionManager));
            var inputFactory = new ActiveObjectAirplayInputFactory(MakeActiveObject("Mirroring commands"), MakeActiveObject("Mirroring events"),
                new DeviceAirplayInputFactory(new StateFactory(() => new MediaFilePlayer(), new JpegUncompressedVideoFrameFactory())));
            return new AirplayInputProvider(server, inputFactory, new FirstUpMacAddressProvider());
        }

        private IActiveObject MakeActiveObject(string name)
        {
            var activeObject = _activeObjectFactory.Make(ActiveObjectScheduler.Default, name: name);
            lock (_providersLock)
            {
                _activeObjects.Add(activeObject);
            }
            return activeObject;
        }

        private void ApplyScreenProjectorSettings(ScreenProjectorInputProvider screenProjector, Config config)
        {
            screenProjector.SetScreenProjectorProtocol(config.ProjectorProtocol);
            screenProjector.ScreenProjectorBitRate = config.ProjectorEncodingBitRate;
        }

        private List<IInputProvider> GetProviders()
        {
            lock (_providersLock)
            {
                return _providers.Keys.ToList();
            }
        }

        private void StopInputProviders()
        {
            List<IActiveObject> activeObjects;
            lock (_providersLock)
            {
                activeObjects = _activeObjects.ToList();
                _activeObjects.Clear();
            }

            foreach (var provider in GetProviders())
                provider.Shutdown();

            foreach (var activeObject in activeObjects)
                _activeObjectFactory.Release(activeObject, false);
        }

        /// <summary>
        /// Forcing a display shuts the providers to new inputs; ending it opens them again.
        /// </summary>
        private void SetAllowNewInputs(bool allowNewInputs)
        {
            foreach (var provider in GetProviders())
                provider.AllowNewInputs = allowNewInputs;
        }

        #endregion

        #region Network

        /// <summary>
        /// Address changes move the providers' multicast memberships to the new addresses and are
        /// announced.
        /// </summary>
        private void StartWatchingNetwork()
        {
            _networkChange = new NetworkChange();
            _networkChange.NetworkAddressChanged += NetworkChangeOnNetworkAddressChanged;
        }

        private void StopWatchingNetwork()
        {
            if (_networkChange == null)
                return;

            _networkChange.NetworkAddressChanged -= NetworkChangeOnNetworkAddressChanged;
            _networkChange.Cleanup();
            _networkChange = null;
        }

        private void NetworkChangeOnNetworkAddressChanged(object sender, List<Tuple<NetworkInterface, NetworkInterface>> changes)
        {
            foreach (var change in changes)
            {
                foreach (var provider in GetProviders())
                {
                    foreach (var address in GetIPv4Addresses(change.Item1))
                        provider.DropMembershipFromMGrp(address);
                    foreach (var address in GetIPv4Addresses(change.Item2))
                        provider.AddMembershipIntoMGrp(address);
                }
            }

            Calrevel.Net.Utilities.ClearCaches();
            _ixrinixFanoutSender.SendMessage(new NetworkChangedIxrinixExchangeMessage());
            _ixrinixFanoutSender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(GetNodeSettings()));
            ShowAddressOnOled();
            UpdateBackground();
        }

        private static IEnumerable<IPAddress> GetIPv4Addresses(NetworkInterface networkInterface)
        {
            if (networkInterface == null || networkInterface.OperationalStatus != OperationalStatus.Up)
                return Enumerable.Empty<IPAddress>();

            return networkInterface.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address)
                .ToList();
        }

        /// <summary>
        /// The front panel shows the address users connect to.
        /// </summary>
        private void ShowAddressOnOled()
        {
            _oledDisplay.Text = GetNodeSettings().DisplayNetworkAddress;
            _oledDisplay.Display();
        }

        #endregion

        #region Inputs coming and going

        private void InputManagerOnInputAdded(object sender, IInput input)
        {
            var inputType = QuatezaInputType.Unknown;
            var provider = sender as IInputProvider;
            if (provider != null)
            {
                lock (_providersLock)
                {
                    _providers.TryGetValue(provider, out inputType);
                }
            }

            lock (_layersLock)
            {
                if (_layers.Any(l => l.Input.ID == input.ID))
                    return;

                _layers.Add(MakeLayer(input));
                _inputTypes[input.ID] = inputType;
            }

            Log.Info("{0} input {1} ({2}) added.", inputType, input.Name, input.ID);
            input.InputStatusChanged += InputOnInputStatusChanged;
            input.NameChanged += InputOnNameChanged;
            input.InputResolutionChanged += InputOnInputResolutionChanged;

            LayersChanged();
        }

        /// <summary>
        /// A new input goes to the end of the list, shown if inputs are shown on connection.
        /// </summary>
        private QuatezaLayer MakeLayer(IInput input)
        {
            var layer = new QuatezaLayer(++_lastLayerId);
            layer.ApplyInput(input);
            layer.IsVisible = _configurationInfo.ShowInputsUponConnection;
            layer.Startup();
            return layer;
        }

        private void InputManagerOnInputRemoved(object sender, IInput input)
        {
            bool wasForced;
            lock (_layersLock)
            {
                var layer = _layers.FirstOrDefault(l => l.Input.ID == input.ID);
                if (layer == null)
                    return;

                _layers.Remove(layer);
                _inputTypes.Remove(input.ID);
                wasForced = _forcedInputId == input.ID;
                if (wasForced)
                    _forcedInputId = null;
            }

            Log.Info("Input {0} ({1}) removed.", input.Name, input.ID);
            input.InputStatusChanged -= InputOnInputStatusChanged;
            input.NameChanged -= InputOnNameChanged;
            input.InputResolutionChanged -= InputOnInputResolutionChanged;

            if (wasForced)
                SetAllowNewInputs(true);

            _whiteboard.RemoveInputAnnotation(input.ID);
            _ixrinixFanoutSender.SendMessage(new InputRemovedIxrinixExchangeMessage(input.ID));
            LayersChanged();
        }

        private void InputOnInputStatusChanged(IInput input, InputStatus inputStatus)
        {
            SendInputStatusChanged();
        }

        private void InputOnNameChanged(IInput input)
        {
            SendInputStatusChanged();
        }

        /// <summary>
        /// A new aspect ratio changes the input's rectangle in its slot.
        /// </summary>
        private void InputOnInputResolutionChanged(IInput input, Size size)
        {
            LayersChanged();
        }

        #endregion

        #region Input commands

        public List<QuatezaInputInfo> GetInputs()
        {
            lock (_layersLock)
            {
                return _layers.Select(MakeInputInfo).ToList();
            }
        }

        private QuatezaInputInfo MakeInputInfo(QuatezaLayer layer, int layerIndex)
        {
            var input = layer.Input;
            QuatezaInputType inputType;
            _inputTypes.TryGetValue(input.ID, out inputType);

            return new QuatezaInputInfo
            {
                InputID = input.ID,
                InputType = inputType,
                Name = input.Name,
                Resolution = input.InputResolution,
                IsConnected = input.IsInputConnected,
                LayerIndex = layerIndex,
                IsVisible = layer.IsVisible,
                IsAudioEnabled = input.IsAudioEnabled,
                SupportsAudio = input.IsAudioSupported,
                SupportsForcedDisconnect = input is ISupportForcedDisconnect,
                Status = GetStatus(input)
            };
        }

        private static CurrentInputStatus GetStatus(IInput input)
        {
            var status = input.CurrentStatus;
            if (!input.IsInputConnected)
                return CurrentInputStatus.Offline;
            if (status == null || !status.initialized)
                return CurrentInputStatus.Unknown;
            if (status.SourceStale)
                return CurrentInputStatus.Frozen;
            if (status.ExperiencingDelay || status.ExperiencingPacketLoss || status.ExperiencingVolatility)
                return CurrentInputStatus.Lagging;
            return CurrentInputStatus.Okay;
        }

        /// <summary>
        /// Guid.Empty for an index with no layer.
        /// </summary>
        public Guid GetInputIDByIndex(int layerIndex)
        {
            lock (_layersLock)
            {
                if (layerIndex < 0 || layerIndex >= _layers.Count)
                    return Guid.Empty;

                return _layers[layerIndex].Input.ID;
            }
        }

        /// <summary>
        /// The input whose annotations are current: the first one shown, Guid.Empty if none is.
        /// </summary>
        public Guid GetCurrentInputID()
        {
            lock (_layersLock)
            {
                var layer = GetShownLayers().FirstOrDefault();
                return layer == null ? Guid.Empty : layer.Input.ID;
            }
        }

        public bool SetLayerIndex(Guid layerToMoveID, Guid newLayerPositionID)
        {
            int layerToMove;
            int newLayerPosition;
            lock (_layersLock)
            {
                layerToMove = _layers.FindIndex(l => l.Input.ID == layerToMoveID);
                newLayerPosition = _layers.FindIndex(l => l.Input.ID == newLayerPositionID);
            }

            return SetLayerIndex(layerToMove, newLayerPosition);
        }

        /// <summary>
        /// Moves one layer to another position; the layers between shift by one.
        /// </summary>
        public bool SetLayerIndex(int layerToMove, int newLayerPosition)
        {
            lock (_layersLock)
            {
                if (!IsLayerIndex(layerToMove) || !IsLayerIndex(newLayerPosition))
                {
                    Log.Warn("Cannot move layer {0} to {1}: there are {2} layers.", layerToMove, newLayerPosition, _layers.Count);
                    return false;
                }

                var layer = _layers[layerToMove];
                _layers.RemoveAt(layerToMove);
                _layers.Insert(newLayerPosition, layer);
            }

            LayersChanged();
            return true;
        }

        public bool SwapLayers(int firstIndex, int secondIndex)
        {
            lock (_layersLock)
            {
                if (!IsLayerIndex(firstIndex) || !IsLayerIndex(secondIndex))
                {
                    Log.Warn("Cannot swap layers {0} and {1}: there are {2} layers.", firstIndex, secondIndex, _layers.Count);
                    return false;
                }

                var first = _layers[firstIndex];
                _layers[firstIndex] = _layers[secondIndex];
                _layers[secondIndex] = first;
            }

            LayersChanged();
            return true;
        }

        /// <summary>
        /// The first layer goes to the end and every other layer moves up one; false with no
        /// layers.
        /// </summary>
        public bool RotateLayers()
        {
            lock (_layersLock)
            {
                if (_layers.Count == 0)
                    return false;

                var first = _layers[0];
                _layers.RemoveAt(0);
                _layers.Add(first);
            }

            LayersChanged();
            return true;
        }

        private bool IsLayerIndex(int index)
        {
            return index >= 0 && index < _layers.Count;
        }

        public bool SetInputVisibility(Guid inputID, bool isVisible)
        {
            lock (_layersLock)
            {
                var layer = _layers.FirstOrDefault(l => l.Input.ID == inputID);
                if (layer == null)
                    return false;

                layer.IsVisible = isVisible;
            }

            LayersChanged();
            return true;
        }

        public Task<bool> SetInputAudioEnabled(Guid inputID, bool isAudioEnabled)
        {
            var input = FindInput(inputID);
            if (input == null)
                return Task.FromResult(false);

            input.EnableAudio(isAudioEnabled);
            SendInputStatusChanged();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Asks the input's source to disconnect; its provider then removes the input. False for
        /// an unknown input or one that cannot be disconnected.
        /// </summary>
        public Task<bool> ForceDisconnect(Guid inputID)
        {
            var disconnectable = FindInput(inputID) as ISupportForcedDisconnect;
            if (disconnectable == null)
                return Task.FromResult(false);

            return Task.Run(() => disconnectable.ForceDisconnect());
        }

        private IInput FindInput(Guid inputID)
        {
            lock (_layersLock)
            {
                var layer = _layers.FirstOrDefault(l => l.Input.ID == inputID);
                return layer == null ? null : layer.Input;
            }
        }

        /// <summary>
        /// Forces the current input onto all screens and takes no new inputs, or ends that.
        /// </summary>
        public bool ToggleForceDisplay()
        {
            bool isForced;
            lock (_layersLock)
            {
                if (_forcedInputId.HasValue)
                {
                    _forcedInputId = null;
                }
                else
                {
                    var current = GetShownLayers().FirstOrDefault();
                    if (current == null)
                        return false;
                    _forcedInputId = current.Input.ID;
                }
                isForced = _forcedInputId.HasValue;
            }

            SetAllowNewInputs(!isForced);
            LayersChanged();
            return isForced;
        }

        /// <summary>
        /// Source one alone, on all screens.
        /// </summary>
        public void SetSingleSource(bool singleSource)
        {
            lock (_layersLock)
            {
                _isSrcDuplicated = singleSource;
            }

            _ixrinixFanoutSender.SendMessage(new DuplicationStateChangedIxrinixExchangeMessage(singleSource));
            LayersChanged();
        }

        public bool IsSrcDuplicated()
        {
            return _isSrcDuplicated;
        }

        /// <summary>
        /// One input more can be taken while the layers are not all used.
        /// </summary>
        public bool HasSpareInputs
        {
            get
            {
                lock (_layersLock)
                {
                    return _layers.Count < MaxNumberOfInputs;
                }
            }
        }

        #endregion

        #region Configuration info

        public QuatezaConfigurationInfo GetConfigurationInfo()
        {
            lock (_configurationInfo)
            {
                return new QuatezaConfigurationInfo(_configurationInfo);
            }
        }

        public Task<bool> SetShowInputsUponConnection(bool showInputsUponConnection)
        {
            return SetConfigurationInfo(c => c.ShowInputsUponConnection = showInputsUponConnection);
        }

        public Task<bool> SetDisplayLayerNumbers(bool showNumbers)
        {
            return SetConfigurationInfo(c => c.DisplayLayerNumbersOnWeb = showNumbers);
        }

        private Task<bool> SetConfigurationInfo(Action<QuatezaConfigurationInfo> change)
        {
            lock (_configurationInfo)
            {
                change(_configurationInfo);
            }

            _ixrinixFanoutSender.SendMessage(new ConfigurationInfoChangedIxrinixExchangeMessage(GetConfigurationInfo()));
            return Task.FromResult(true);
        }

        #endregion

        #region Layout

        /// <summary>
        /// Lays the layers out again and tells the touch UI their order and places.
        /// </summary>
        private void LayersChanged()
        {
            Relayout();
            SendInputStatusChanged();
            SendInputsMoved();
        }

        private void SendInputStatusChanged()
        {
            _ixrinixFanoutSender.SendMessage(new InputStatusChangedIxrinixExchangeMessage(GetInputs()));
        }

        private void SendInputsMoved()
        {
            _ixrinixFanoutSender.SendMessage(new InputsMovedIxrinixExchangeMessage(GetInputLocations()));
        }

        /// <summary>
        /// The rectangle of each shown input on the composited outputs, in layer order.
        /// </summary>
        public List<Tuple<Guid, Rectangle>> GetInputLocations()
        {
            lock (_layersLock)
            {
                return GetShownLayers().Select(l => Tuple.Create(l.Input.ID, l.GetAbsoluteRectangle())).ToList();
            }
        }

        /// <summary>
        /// The forced input alone; else source one alone while duplicated; else the visible layers.
        /// Called under _layersLock.
        /// </summary>
        private List<QuatezaLayer> GetShownLayers()
        {
            if (_forcedInputId.HasValue)
                return _layers.Where(l => l.Input.ID == _forcedInputId.Value).ToList();

            var visible = _layers.Where(l => l.IsVisible).ToList();
            if (_isSrcDuplicated)
                return visible.Take(1).ToList();

            return visible;
        }

        /// <summary>
        /// The meeting and the whiteboard are asked before the layers are locked: the meeting
        /// answers on its own thread.
        /// </summary>
        private void Relayout()
        {
            lock (_layersLock)
            {
                if (_layers.Count == 0)
                    return;
            }

            int outputCount = Math.Max(1, _outputManager.NumberOfOutputs);
            bool isInRemoteMeeting = _ixrinixMeeting.GetCurrentMeetingRole() != Fix.Jalvera.Quateza.Common.Meetings.MeetingRole.None;
            var options = new LayoutBuilderCreationOptions(outputCount, _whiteboard.IsVisible, isInRemoteMeeting);
            var primaryDisplay = _primaryDisplayOverride ?? _primaryDisplaySource.Primary;

            lock (_layersLock)
            {
                if (_layers.Count == 0)
                    return;

                LayOutLayers(options, primaryDisplay);
            }
        }

        /// <summary>
        /// Gives each shown layer the key frame of its slot in the layout, sized to the composited
        /// outputs side by side; the others get a zero width. An input whose resolution is not
        /// known yet fills its slot. Called under _layersLock.
        /// </summary>
        private void LayOutLayers(LayoutBuilderCreationOptions options, PrimaryDisplay primaryDisplay)
        {
            var compositedSize = new Size(_outputManager.OutputAResolutionWidth * options.OutputCount, _outputManager.OutputAResolutionHeight);
            var pixelSpace = new PixelSpace { Size = new System.Windows.Size(compositedSize.Width, compositedSize.Height) };

            var shown = GetShownLayers();
            var layout = GetLayout(shown.Count, options, primaryDisplay);

            foreach (var layer in _layers)
            {
                layer.ApplyPixelSpace(pixelSpace);

                int slot = shown.IndexOf(layer);
                if (slot < 0 || slot >= layout.KeyFrames.Count)
                {
                    layer.ApplyKeyFrame(new KeyFrame(layer.KeyFrame) { Width = 0.0 });
                    continue;
                }

                var slotKeyFrame = layout.KeyFrames[slot];
                var keyFrame = LayoutBuilder.BuildKeyFrame(compositedSize, layer.Input, slotKeyFrame);
                if (layer.Input.AspectRatio() == 0)
                    keyFrame.AspectRatioOverride = (float)(slotKeyFrame.Width * compositedSize.Width / (slotKeyFrame.Height * compositedSize.Height));
                layer.ApplyKeyFrame(keyFrame);
            }
        }

        /// <summary>
        /// A forced or duplicated source fills all outputs. Otherwise the first layout for this
        /// many layers, or the largest one with fewer.
        /// </summary>
        private Layout GetLayout(int layerCount, LayoutBuilderCreationOptions options, PrimaryDisplay primaryDisplay)
        {
            if (_forcedInputId.HasValue || _isSrcDuplicated)
                return LayoutBuilder.BuildSingleOutputFullScreenLayout(0);

            var layouts = LayoutBuilder.BuildLayouts(options, primaryDisplay);
            return layouts.FirstOrDefault(l => l.MinimumRequiredLayers == layerCount)
                   ?? layouts.LastOrDefault(l => l.MinimumRequiredLayers < layerCount)
                   ?? layouts.First();
        }

        private void WhiteboardOnVisibilityChanged(bool isVisible)
        {
            Relayout();
            SendInputsMoved();
        }

        #endregion
    }
}
