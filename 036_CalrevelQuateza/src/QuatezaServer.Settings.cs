using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Wifi;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.Outputs;
using Calrevel.Quateza.ScreenProjector;
using Calrevel.Quateza.Wifi;

namespace Calrevel.Quateza
{
    /// <summary>
    /// Node settings (kept in the config), Wi-Fi, outputs, touch screens, the background and the
    /// application status.
    /// </summary>
    public partial class QuatezaServer
    {
        /// <summary>
        /// The default background is a WPF control rendered to a bitmap; where WPF is not there
        /// (Mono) it is not drawn.
        /// </summary>
        private static readonly bool CanRenderSplashBackground =
            Type.GetType("System.Windows.Controls.UserControl, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") != null;

        private const string DefaultBackgroundFileName = "DefaultBackground.png";

        private readonly object _backgroundLock = new object();
        private SplashBackground _splashBackground;
        private string _softwareVersion = string.Empty;
        private int _outputCount;

        #region Application status

        public ApplicationStatus GetApplicationStatus()
        {
            var applicationStatus = ApplicationStatus.Populate(this, _ixrinixMeeting, _remoteSiteSource, _whiteboard, _security);
            applicationStatus.WifiState = _calrevelWifi.Status;
            return applicationStatus;
        }

        #endregion

        #region Node settings

        /// <summary>
        /// The config's node values, with the addresses of the two wired adapters and the versions.
        /// </summary>
        public NodeSettings GetNodeSettings()
        {
            var config = _configManager.Config;
            var settings = new NodeSettings
            {
                Name = config.NodeName,
                Location = config.NodeLocation,
                Serial = config.SerialNumber,
                ApplicationVersion = _softwareVersion,
                JPEGQuality = config.JPEGQuality,
                WifiSSID = config.WAPSSID,
                WifiPassword = config.WAPPassword,
                WifiChannel = config.WAPChannel,
                BackgroundFileName = config.BackgroundFileName,
                BackgroundColor = config.BackgroundColor,
                BackgroundType = config.BackgroundType,
                BackgroundLanguage = config.BackgroundLanguage,
                PrimaryDisplayOutput = config.PrimaryDisplayOuput,
                CustomMessageTitle = config.CustomMessageTitle,
                CustomMessageBody = config.CustomMessageBody,
                NetworkUsageType = (int)config.NetworkUsageType,
                MeetingPresetSelected = (int)config.MeetingPresetSelected,
                MeetingEncodingBitRate = config.MeetingEncodingBitRate,
                MeetingFrameRate = config.MeetingFrameRate,
                MeetingResolutionMaxWidth = config.MeetingResolutionMaxWidth,
                MeetingMTUSize = config.MeetingMTUSize,
                MeetingProtocol = config.MeetingProtocol.ToString(),
                MeetingQoS = config.MeetingQoS,
                ProjectorEncodingBitRate = config.ProjectorEncodingBitRate,
                ProjectorProtocol = config.ProjectorProtocol.ToString(),
                OutputResolutionString = config.OutputResolutionString,
                OutputCount = config.OutputCount,
                AutoAudioOnEnabled = config.AutoAudioOnEnabled,
                DisplayWirelessSSID = config.DisplayWirelessSSID,
                DisplayWirelessPassword = config.DisplayWirelessPassword,
                TouchMenuIconTransparency = config.TouchMenuIconTransparency,
                AutoAcceptMeetingRequests = config.AutoAcceptMeetingRequests,
                NAT = config.NAT,
                ShowSourceNetworkDiagnosticInfo = config.ShowSourceNetworkDiagnosticInfo,
                UserLogoName = config.UserLogoName,
                AudioOutputDevice = config.AudioOutputDevice.ToString(),
                AudioOutputVolume = config.AudioOutputVolume,
                UseDomainName = config.UseDomainName,
                DomainName = config.DomainName,
                UseDomainName2 = config.UseDomainName2,
                DomainName2 = config.DomainName2,
                Wifi = config.Wifi,
                WifiInfo = config.WifiInfo,
                DisplayNetwork = config.DisplayNetwork
            };

            var diagnosticInfo = _uvioBoardController == null ? null : _ubiDiagnostics.RunDiagnostics();
            if (diagnosticInfo != null && diagnosticInfo.HasUvioBoard)
                settings.FirmwareVersion = string.Format("{0}.{1}", diagnosticInfo.FirmwareVersion, diagnosticInfo.FirmwareBuild);

            var network1 = Calrevel.Net.Utilities.GetNetworkAdapterInfoByNameSubstring(HardwareConfig.NicName1);
            if (network1 != null)
            {
                settings.IPv4AddressString = ToString(network1.LocalAddress);
                settings.SubnetMaskString = ToString(network1.Subnet);
                settings.DefaultGatewayString = ToString(network1.DefaultGateway);
                settings.DnsServerString = ToString(network1.PrimaryDNS);
                settings.NodeMac = network1.LocalMacAddress;
                settings.MacAddressString1 = ToMacString(network1.LocalMacAddress);
                settings.IsDHCP = network1.IsDHCP;
                settings.IsUp = network1.IsUp;
            }
            else
            {
                ReadNetwork1Settings(settings);
            }

            var network2 = Calrevel.Net.Utilities.GetNetworkAdapterInfoByNameSubstring(HardwareConfig.NicName2);
            if (network2 != null)
            {
                settings.IPv4AddressStringNetwork2 = ToString(network2.LocalAddress);
                settings.SubnetMaskStringNetwork2 = ToString(network2.Subnet);
                settings.DefaultGatewayStringNetwork2 = ToString(network2.DefaultGateway);
                settings.DnsServerStringNetwork2 = ToString(network2.PrimaryDNS);
                settings.NodeMacNetwork2 = network2.LocalMacAddress;
                settings.MacAddressString2 = ToMacString(network2.LocalMacAddress);
                settings.IsDHCPNetwork2 = network2.IsDHCP;
                settings.IsUpNetwork2 = network2.IsUp;
            }
            else
            {
                ReadNetwork2Settings(settings);
            }

            return settings;
        }

        private static string ToString(System.Net.IPAddress address)
        {
            return address == null ? string.Empty : address.ToString();
        }

        private static string ToMacString(byte[] mac)
        {
            return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Settings the validator refuses throw with its messages (the caller's error reply);
        /// valid ones go into the config and take effect: Wi-Fi or access point, outputs, the
        /// providers' name and screen projector settings, the layout and the background. Changed
        /// network settings go to the updater, and the server restarts after the reply for it to
        /// apply them.
        /// </summary>
        public bool SetNodeSettings(NodeSettings settings)
        {
            var validation = new NodeSettingsValidator().IsValid(settings);
            if (!validation.IsValid)
            {
                Log.Warn("Node settings refused: {0}", validation.GetErrorsAsSingleString());
                throw new ArgumentException(validation.GetErrorsAsSingleString());
            }

            var current = GetNodeSettings();
            _configManager.CopyInSettings(settings);
            var networkChanged = WriteNetworkSettings(current, settings);
            var config = _configManager.Config;

            if (current.HasWifiInfoChanged(settings))
                ApplyWifiMode(config.Wifi, config.WAPSSID, config.WAPPassword, config.WAPChannel, config.WifiInfo);

            if (current.OutputResolutionString != config.OutputResolutionString || current.OutputCount != config.OutputCount)
                StartOutputs(config);

            foreach (var provider in GetProviders())
            {
                if (current.Name != config.NodeName)
                    provider.SetName(config.NodeName);

                var screenProjector = provider as ScreenProjectorInputProvider;
                if (screenProjector != null)
                    ApplyScreenProjectorSettings(screenProjector, config);
            }

            if (current.PrimaryDisplayOutput != config.PrimaryDisplayOuput)
            {
                _primaryDisplayOverride = null;
                Relayout();
                SendInputsMoved();
            }

            UpdateBackground();
            _ixrinixFanoutSender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(GetNodeSettings()));

            // The restart runs in the background so the reply can be sent first.
            if (networkChanged)
                Task.Run(() => RequestSystemRestart(RestartMode.ExitApplication));

            return true;
        }

        #endregion

        #region Wi-Fi

        /// <summary>
        /// The access point, or a client connection to wifiInfo's network, or neither.
        /// </summary>
        private void ApplyWifiMode(WifiType wifi, string wapSsid, string wapPassword, int wapChannel, CalrevelWifiInfo wifiInfo)
        {
            Log.Info("Wi-Fi mode {0}", wifi);
            if (wifi == WifiType.WAP)
            {
                _softApManager.StartHostedNetwork(wapSsid, wapPassword, wapChannel);
                return;
            }

            if (_softApManager.IsHostedNetworkStarted)
                _softApManager.StopHostedNetwork();

            if (wifi == WifiType.Wifi)
                _calrevelWifi.ConnectToWirelessNetwork(wifiInfo);
        }

        public List<CalrevelWifiInfo> GetWirelessNetworks()
        {
            return _calrevelWifi.GetWirelessNetworks();
        }

        public bool ConnectToWirelessNetwork(CalrevelWifiInfo wifiInfo)
        {
            return _calrevelWifi.ConnectToWirelessNetwork(wifiInfo);
        }

        private void CalrevelWifiOnStatusChanged(CalrevelWifiStatus status)
        {
            _ixrinixFanoutSender.SendMessage(new WifiConnectionInfoIxrinixExchangeMessage(status));
        }

        private void CalrevelWifiOnSignalStrengthChanged(CalrevelWifiSignalStrength signalStrength)
        {
            _ixrinixFanoutSender.SendMessage(new WifiSignalStrengthIxrinixExchangeMessage(signalStrength));
        }

        /// <summary>
        /// The client connection did not come up: the unit becomes an access point again.
        /// </summary>
        private void CalrevelWifiOnWapFallBack(object sender, EventArgs e)
        {
            var config = _configManager.EditConfig(c =>
            {
                c.Wifi = WifiType.WAP;
                return true;
            });
            ApplyWifiMode(config.Wifi, config.WAPSSID, config.WAPPassword, config.WAPChannel, config.WifiInfo);
            _ixrinixFanoutSender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(GetNodeSettings()));
        }

        #endregion

        #region Outputs

        /// <summary>
        /// The outputs at the config's resolution and count.
        /// </summary>
        private void StartOutputs(Config config)
        {
            _outputManager.HardwareInterface = _uvioBoardController;
            _outputManager.NormalResolutionString = config.OutputResolutionString;
            _outputManager.NumberOfOutputsDesired = config.OutputCount;
            _outputManager.StartNormalResolution();
        }

        private void OutputManagerOnOutputConfigurationChanged(object sender, EventArgs e)
        {
            int outputCount = _outputManager.NumberOfOutputs;
            if (outputCount != _outputCount)
            {
                _outputCount = outputCount;
                _ixrinixFanoutSender.SendMessage(new OutputCountChangedIxrinixExchangeMessage(outputCount));
            }

            _ixrinixFanoutSender.SendMessage(new OutputStatusChangedIxrinixExchangeMessage(GetOutputInfo()));
            Relayout();
            SendInputsMoved();
            UpdateBackground();
        }

        public int GetOutputCount()
        {
            return _outputManager.NumberOfOutputs;
        }

        public QuatezaOutputInfo GetOutputInfo()
        {
            return new QuatezaOutputInfo
            {
                OutputCount = _outputManager.NumberOfOutputs,
                HActive = _outputManager.OutputAResolutionWidth,
                VActive = _outputManager.OutputAResolutionHeight,
                RefreshRate = _outputManager.OutputARefreshRate,
                APhysicalWidthMm = _outputManager.OutputAPhysicalWidthMm,
                APhysicalHeightMm = _outputManager.OutputAPhysicalHeightMm,
                BPhysicalWidthMm = _outputManager.OutputBPhysicalWidthMm,
                BPhysicalHeightMm = _outputManager.OutputBPhysicalHeightMm
            };
        }

        public List<string> GetSupportedResolutions()
        {
            return _outputManager.GetSupportedResolutions().Select(r => r.ToString()).ToList();
        }

        public string GetCurrentOutputResolution()
        {
            return new MonResolution((ulong)_outputManager.OutputAResolutionWidth, (ulong)_outputManager.OutputAResolutionHeight,
                                     (ulong)Math.Round(_outputManager.OutputARefreshRate), _outputManager.OutputAResolutionBitsPerPixel).ToString();
        }

        /// <summary>
        /// Saved, the choice goes into the config; otherwise it holds until the config's next
        /// change.
        /// </summary>
        public void SetPrimaryDisplay(PrimaryDisplay primarydisplay, bool saveToFile)
        {
            if (saveToFile)
            {
                _configManager.EditConfig(c =>
                {
                    c.PrimaryDisplayOuput = primarydisplay;
                    return true;
                });
                _primaryDisplayOverride = null;
            }
            else
            {
                _primaryDisplayOverride = primarydisplay;
            }

            Relayout();
            SendInputsMoved();
            _ixrinixFanoutSender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(GetNodeSettings()));
        }

        /// <summary>
        /// Line out, and the audio of each display there is.
        /// </summary>
        public List<string> GetAvailableAudioOutputDevices()
        {
            var devices = new List<string> { AudioOutputDeviceType.LineOut.ToString() };
            if (_outputManager.NumberOfOutputs > 0)
                devices.Add(AudioOutputDeviceType.DisplayA.ToString());
            if (_outputManager.NumberOfOutputs > 1)
                devices.Add(AudioOutputDeviceType.DisplayB.ToString());
            return devices;
        }

        #endregion

        #region Touch screens

        public void SetFirstTouchScreenAssociation()
        {
            if (!_touchDevManager.AssociateToMonitorsAsync().Result)
                Log.Warn("The touch screens were not associated with the outputs.");
        }

        public bool CheckIfTouchIsSetup()
        {
            return _touchDevManager.IsTouchReady;
        }

        /// <summary>
        /// The touch program starts again to take the new association.
        /// </summary>
        private void TouchDevManagerOnTouchAssociationChanged(object sender, EventArgs e)
        {
            _ixrinixFanoutSender.SendMessage(new TouchScreensSetupIxrinixExchangeMessage());
        }

        #endregion

        #region Background

        /// <summary>
        /// Stores the background choice in the config; an image is first copied into the data
        /// folder. False for an image that is not there.
        /// </summary>
        public bool SetBackgroundImage(BackgroundOption option, string fileName = "", bool removeAfterCopy = true)
        {
            string storedFileName = string.Empty;
            if (option == BackgroundOption.Image)
            {
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                {
                    Log.Warn("Background image {0} not found.", fileName);
                    return false;
                }

                storedFileName = Path.GetFileName(fileName);
                var storedPath = Path.Combine(_dataRootFolder, storedFileName);
                if (Path.GetFullPath(fileName) != Path.GetFullPath(storedPath))
                {
                    File.Copy(fileName, storedPath, true);
                    if (removeAfterCopy)
                        File.Delete(fileName);
                }
            }

            _configManager.EditConfig(c =>
            {
                c.BackgroundType = option;
                c.BackgroundFileName = storedFileName;
                return true;
            });

            UpdateBackground(option, storedFileName);
            _ixrinixFanoutSender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(GetNodeSettings()));
            return true;
        }

        /// <summary>
        /// Draws the background the outputs show with no input over it; Unspecified takes the
        /// config's choice. The default background (name, password, address, Wi-Fi, activation)
        /// is rendered into DefaultBackground.png in the data folder, off the caller's thread.
        /// </summary>
        public void UpdateBackground(BackgroundOption type = BackgroundOption.Unspecified, string backgroundFileName = "")
        {
            if (type == BackgroundOption.Unspecified)
            {
                var config = _configManager.Config;
                type = config.BackgroundType;
                backgroundFileName = config.BackgroundFileName;
            }

            if (!IsRunning)
                return;

            if (type != BackgroundOption.Default)
            {
                ShowBackground(type, backgroundFileName);
                return;
            }

            if (!CanRenderSplashBackground)
            {
                Log.Debug("The default background is not drawn: no WPF here.");
                return;
            }

            var nodeSettings = GetNodeSettings();
            var password = _security.GetIxrinixPassword();
            Task.Run(() => RenderDefaultBackground(nodeSettings, password));
        }

        private void RenderDefaultBackground(NodeSettings nodeSettings, string password)
        {
            lock (_backgroundLock)
            {
                if (_splashBackground == null)
                    _splashBackground = new SplashBackground(_logoFolder);

                int outputCount = Math.Max(1, _outputManager.NumberOfOutputs);
                var image = _splashBackground.GetDefaultBackground(nodeSettings, password, _outputManager.OutputAResolutionWidth * outputCount,
                                                                   _outputManager.OutputAResolutionHeight, _isSoftwareUpdateRequired);
                if (image == null)
                {
                    Log.Warn("No default background was drawn.");
                    return;
                }

                image.Save(Path.Combine(_dataRootFolder, DefaultBackgroundFileName), ImageFormat.Png);
            }

            ShowBackground(BackgroundOption.Default, DefaultBackgroundFileName);
        }

        #endregion
    }
}
