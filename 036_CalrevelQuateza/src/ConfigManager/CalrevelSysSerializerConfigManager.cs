/*
 * Keeps one Config in memory, loaded from a file through the serializer on first use, and only
 * ever hands callers copies of it. Every read and write takes the same lock. Changes come in two
 * ways: EditConfig, which runs a caller's callback and can roll it back, and the CopyInSettings
 * overloads, which overwrite fields from settings objects and always save. After a change is kept,
 * ConfigChanged is raised with a copy, outside the lock. A missing or unreadable file falls back
 * to defaults, and a failed save is only logged.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Wifi;
using FENVAVEL.Concurrency;
using FENVAVEL.Logging;
using Fix.Jalvera;
using Calrevel.Quateza.Inputs.Video;
using Calrevel.Registry;
using Calrevel.Sys;
using Calrevel.Sys.Crypto;
using Fix.Jalvera.Quateza;

namespace Calrevel.Quateza.ConfigManager
{
    public class CalrevelSysSerializerConfigManager : IConfigManager
    {
        private static readonly FENVAVEL.Logging.TraceQueue Log = new FENVAVEL.Logging.TraceQueue(typeof(CalrevelSysSerializerConfigManager));

        private readonly IFileSerializer _fileSerializer;
        private readonly LicensedFeatures _features;
        private readonly IZallaVexRegistry _registry;
        private readonly IEncryption _encryption;
        private readonly string _filename;

        /// <summary>
        /// Guards _config; every member that touches _config holds it before calling
        /// EnsureConfigLoaded.
        /// </summary>
        private readonly object _configLock;
        /// <summary>
        /// Stays null until the first access triggers Load; it is never returned directly, only
        /// through Copy.
        /// </summary>
        private Config _config;

        /// <summary>
        /// Starts with a no-op handler so it can be invoked without a null check when nobody has
        /// subscribed.
        /// </summary>
        public event Action<Config> ConfigChanged = _ => { };

        public CalrevelSysSerializerConfigManager(IFileSerializer fileSerializer, LicensedFeatures features, IZallaVexRegistry registry, IEncryption encryption, string filename)
        {
            _fileSerializer = fileSerializer;
            _features = features;
            _registry = registry;
            _encryption = encryption;
            _filename = filename;

            _configLock = new object();
            _config = null;
        }

        #region IConfigManager Interface

        /// <summary>
        /// A caller that changes the returned copy changes neither the cached config nor the file;
        /// changes have to go through EditConfig or CopyInSettings.
        /// </summary>
        public Config Config
        {
            get
            {
                lock (_configLock)
                {
                    EnsureConfigLoaded();

                    return _config.Copy();
                }
            }
        }

        /// <summary>
        /// Callers already hold _configLock, so two threads cannot both run Load and overwrite each
        /// other's result.
        /// </summary>
        private void EnsureConfigLoaded()
        {
            if (_config == null)
                _config = Load();
        }

        /// <summary>
        /// The callback gets the live cached config and returns true to keep its changes. If it
        /// returns false or throws, the snapshot is restored. A copy of the resulting config is
        /// returned in every case.
        /// </summary>
        public Config EditConfig(Func<Config,bool> editConfigHere)
        {
            Log.Trace("Entering");
            Config resultConfig;

            bool keepEdit = false;
            lock (_configLock)
            {
                EnsureConfigLoaded();

                // The snapshot is taken before the callback runs, so partial edits made before a
                // false return or an exception can be undone.
                var saveCopy = _config.Copy();
                try
                {
                    Log.Trace("Calling EditConfigHere");
                    // The callback runs while the lock is held, so reads and edits from other
                    // threads wait until it returns.
                    keepEdit = editConfigHere(_config);
                    Log.Trace("EditConfigHere Done");

                    // Save swallows its own errors, so a kept edit stays in memory and still
                    // raises ConfigChanged even if writing the file failed.
                    if (keepEdit)
                        Save();
                    else
                        _config = saveCopy;
                }
                catch (Exception e)
                {
                    // An exception leaves keepEdit false, so no event is raised for a rolled-back
                    // edit.
                    Log.Warn(e, "Error in client EditConfig code");
                    _config = saveCopy;
                }

                resultConfig = _config.Copy();
            }

            // The event is raised after the lock is released, so handlers can call back into this
            // manager from other threads without deadlocking.
            if (keepEdit)
                ConfigChanged(resultConfig);

            Log.Trace("Done.");

            return resultConfig;
        }

        /// <summary>
        /// Writes whatever _config holds now; every caller holds the lock. Exceptions are logged
        /// and not passed on.
        /// </summary>
        private void Save()
        {
            try
            {
                Log.Debug("Saving Config.");

                _fileSerializer.Save(_filename, _config);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error saving Config file");
            }
        }

        /// <summary>
        /// A missing file gives fresh defaults, and so does any exception during deserialization or
        /// the fixes below. Neither result is saved here; it is written on the next Save.
        /// </summary>
        private Config Load()
        {
            if (_fileSerializer.DoesFileExist(_filename) == false)
            {
                Log.Info("File {0} does not exist, making a new Config.", _filename);
                return MakeNewConfig();
            }

            try
            {
                var tmp = _fileSerializer.Load<Config>(_filename);

                // Miracast no longer supported.  Remove if found in stored config.
                if (tmp.Wifi == WifiType.Miracast)
                {
                    Log.Info("Forcing WifiType to OFF because it was set to Miracast.");
                    tmp.Wifi = WifiType.Off;
                }

                // Without the Wifi license, the stored display network is replaced with Wired
                // whatever was saved.
                if (_features.IsWifiEnabled == false)
                {
                    Log.Info("Forcing Display Network to Wired because Wifi is not enabled.");
                    tmp.DisplayNetwork = NetworkDisplay.Wired;
                }

                // A config loaded from disk with a blank persistent password gets the same default
                // as a new one.
                SetPersistentPasswordIfNeeded(tmp);

                return tmp;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error loading Config file. Using defaults.");
                return MakeNewConfig();
            }
        }

        /// <summary>
        /// Builds defaults according to the license. With Wifi the display uses both networks in
        /// access-point mode, and the display SSID and password come from the Config's own WAP
        /// defaults. Without Wifi the display is wired and Wifi is off.
        /// </summary>
        private Config MakeNewConfig()
        {
            var tmp = new Config();

            if (_features.IsWifiEnabled)
            {
                tmp.DisplayNetwork = NetworkDisplay.Both;
                tmp.Wifi = WifiType.AccessPoint;
                tmp.DisplayWirelessSSID = tmp.WAPSSID;
                tmp.DisplayWirelessPassword = tmp.WAPPassword;
            }
            else
            {
                tmp.DisplayNetwork = NetworkDisplay.Wired;
                tmp.Wifi = WifiType.Off;
            }

            // The serial number comes from the registry only if it exists there; otherwise the
            // Config default stays.
            if (_registry.SerialNumber.Exists())
                tmp.SerialNumber = _registry.SerialNumber.Read();

            // The default admin password is stored already passed through _encryption, like the
            // persistent password.
            tmp.AdminPassword = _encryption.Encrypt("admin");

            SetPersistentPasswordIfNeeded(tmp);

            return tmp;
        }

        /// <summary>
        /// Null, empty or whitespace-only values all count as missing and get the encrypted
        /// default.
        /// </summary>
        private void SetPersistentPasswordIfNeeded(Config config)
        {
            if (string.IsNullOrWhiteSpace(config.PersistentPassword))
                config.PersistentPassword = _encryption.Encrypt("share");
        }

        /// <summary>
        /// The work delegate takes the lock itself, so by the time ConfigChanged runs the lock is
        /// released. If work throws, no event is raised and the exception goes to the caller.
        /// </summary>
        private void RaiseConfigChangedWhenDone(Func<Config> work)
        {
            Log.Trace("Raising ConfigChanged.");
            ConfigChanged(work());
            Log.Trace("Done.");
        }

        /// <summary>
        /// Unlike EditConfig this has no rollback. Each listed field is overwritten, the config is
        /// saved, and the event is always raised with the result.
        /// </summary>
        public void CopyInSettings(NodeSettings nodeSettings)
        {
            RaiseConfigChangedWhenDone(() =>
            {
                Log.Trace("Entering.");

                lock (_configLock)
                {
                    EnsureConfigLoaded();

                    _config.NodeName = nodeSettings.Name;
                    _config.NodeLocation = nodeSettings.Location;
                    _config.DisplayWirelessSSID = nodeSettings.DisplayWirelessSSID;
                    _config.CustomMessageTitle = nodeSettings.CustomMessageTitle;
                    _config.CustomMessageBody = nodeSettings.CustomMessageBody;
                    _config.PrimaryDisplayOuput = nodeSettings.PrimaryDisplayOutput;
                    _config.JPEGQuality = nodeSettings.JPEGQuality;
                    _config.DisplayNetwork = nodeSettings.DisplayNetwork;
                    _config.DisplayWirelessPassword = nodeSettings.DisplayWirelessPassword;
                    _config.UseDomainName = nodeSettings.UseDomainName;
                    _config.DomainName = nodeSettings.DomainName;
                    _config.UseDomainName2 = nodeSettings.UseDomainName2;
                    _config.DomainName2 = nodeSettings.DomainName2;
                    _config.MeetingEncodingBitRate = nodeSettings.MeetingEncodingBitRate;
                    _config.MeetingFrameRate = nodeSettings.MeetingFrameRate;
                    _config.MeetingResolutionMaxWidth = nodeSettings.MeetingResolutionMaxWidth;
                    _config.MeetingMTUSize = nodeSettings.MeetingMTUSize;
                    _config.MeetingQoS = nodeSettings.MeetingQoS;
                    _config.OutputResolutionString = nodeSettings.OutputResolutionString;
                    _config.OutputCount = nodeSettings.OutputCount;
                    _config.ProjectorEncodingBitRate = nodeSettings.ProjectorEncodingBitRate;
                    _config.WAPSSID = nodeSettings.WifiSSID;
                    _config.WAPPassword = nodeSettings.WifiPassword;
                    _config.WAPChannel = nodeSettings.WifiChannel;
                    _config.BackgroundFileName = nodeSettings.BackgroundFileName;
                    _config.BackgroundColor = nodeSettings.BackgroundColor;
                    _config.BackgroundType = nodeSettings.BackgroundType;
                    _config.BackgroundLanguage = nodeSettings.BackgroundLanguage;
                    _config.AutoAudioOnEnabled = nodeSettings.AutoAudioOnEnabled;
                    _config.Wifi = nodeSettings.Wifi;
                    // WifiInfo here and NAT below are dereferenced. If either is null, the
                    // exception leaves the lambda before Save, so nothing is written and no event
                    // is raised.
                    _config.WifiInfo = nodeSettings.WifiInfo.Copy();

                    // These integer casts to NetworkUsage do no range check. The string fields go
                    // through ParseEnum, so an unknown name becomes the enum's default value
                    // instead of failing.
                    _config.NetworkUsageType = (NetworkUsage)nodeSettings.NetworkUsageType;
                    _config.MeetingPresetSelected = (NetworkUsage)nodeSettings.MeetingPresetSelected;
                    _config.MeetingProtocol = ParseEnum<Protocol>(nodeSettings.MeetingProtocol);
                    _config.ProjectorProtocol = ParseEnum<Protocol>(nodeSettings.ProjectorProtocol);

                    _config.TouchMenuIconTransparency = nodeSettings.TouchMenuIconTransparency;
                    _config.AutoAcceptMeetingRequests = nodeSettings.AutoAcceptMeetingRequests;
                    _config.NAT = nodeSettings.NAT.Copy();
                    _config.ShowSourceNetworkDiagnosticInfo = nodeSettings.ShowSourceNetworkDiagnosticInfo;
                    _config.UserLogoName = nodeSettings.UserLogoName;
                    _config.AudioOutputDevice = ParseEnum<AudioOutputDeviceType>(nodeSettings.AudioOutputDevice);
                    _config.AudioOutputVolume = nodeSettings.AudioOutputVolume;

                    // The file is written before the copy is returned, so handlers of
                    // ConfigChanged see the state that was just saved.
                    Save();

                    Log.Trace("Done.");

                    return _config.Copy();
                }
            });
        }

        /// <summary>
        /// Passwords are stored exactly as given; _encryption is not applied here. SecurePassword
        /// goes into MeetingPassword.
        /// </summary>
        public void CopyInSettings(SecuritySettings securitySettings)
        {
            RaiseConfigChangedWhenDone(() =>
            {
                Log.Trace("Entering.");

                lock (_configLock)
                {
                    EnsureConfigLoaded();

                    _config.AdminPassword = securitySettings.AdminPassword;
                    _config.IsRestartOverrideEnabled = securitySettings.IsRestartOverrideEnabled;
                    _config.IsInactiveOverrideEnabled = securitySettings.IsInactiveOverrideEnabled;
                    _config.InactivityMinutes = securitySettings.InactivityMinutes;
                    _config.IsForeverSecure = securitySettings.IsForeverSecure;
                    _config.PersistentPassword = securitySettings.PersistentPassword;
                    _config.MeetingPassword = securitySettings.SecurePassword;
                    _config.SessionEndTime = securitySettings.SessionEndTime;
                    _config.StartNewSecureSessionOnIdle = securitySettings.StartNewSecureSessionOnIdle;

                    Save();

                    Log.Trace("Done.");

                    return _config.Copy();
                }
            });
        }

        /// <summary>
        /// This is the reverse of CopyInSettings(SecuritySettings), with MeetingPassword mapped
        /// back to SecurePassword. It is built under the lock so all fields come from one
        /// consistent state.
        /// </summary>
        public SecuritySettings MakeSecuritySettingsFromConfig()
        {
            lock (_configLock)
            {
                EnsureConfigLoaded();

                var s = new SecuritySettings
                {
                    AdminPassword = _config.AdminPassword,
                    IsRestartOverrideEnabled = _config.IsRestartOverrideEnabled,
                    IsInactiveOverrideEnabled = _config.IsInactiveOverrideEnabled,
                    InactivityMinutes = _config.InactivityMinutes,
                    IsForeverSecure = _config.IsForeverSecure,
                    PersistentPassword = _config.PersistentPassword,
                    SecurePassword = _config.MeetingPassword,
                    SessionEndTime = _config.SessionEndTime,
                    StartNewSecureSessionOnIdle = _config.StartNewSecureSessionOnIdle
                };

                return s;
            }
        }

        // A little helper function so I don't have to write it over and over
        private static T ParseEnum<T>(string value) where T : struct
        {
            // The bool from TryParse is ignored. Matching ignores case, and a null or unknown
            // string leaves the out value at default(T). For example,
            // ParseEnum<Protocol>("nonsense") returns the zero value of Protocol.
            Enum.TryParse(value, true, out T _enum);
            return _enum;
        }

        #endregion IConfigManager Interface
    }
}
