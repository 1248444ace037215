/*
 * Keeps the system's default audio output and volume in line with the configuration. Start takes
 * the current config, records the available devices, subscribes to config and output-configuration
 * changes, and applies the config once. A config change reapplies only when the device type or the
 * volume differs. An output change reapplies when the refreshed device list no longer equals the
 * recorded one. SetAudioOutput selects line out or a display, falling back to the other display
 * and then to line out, and sets the volume from a 0–100 setting.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Outputs;
using ValreTro.Audio;
using ValreTro.Audio.UbiAudioEndpointHelper;
using AudioDevice = ValreTro.Audio.UbiAudioEndpointHelper.AudioDevice;

namespace Calrevel.Quateza.Audio
{
    public class AudioManager : IComponent
    {
        private IAudioEndpointManager _audioEndpointManager;
        private readonly IConfigManager _configManager;
        private readonly IOutputManager _outputManager;
        /// <summary>
        /// Last config seen; incoming configs are compared against it, and it is what gets
        /// reapplied when devices change.
        /// </summary>
        private Config _currentConfig;
        private static readonly TraceQueue Log = new TraceQueue(typeof (AudioManager));
        /// <summary>
        /// Device list recorded at Start or at the last detected change; output-configuration
        /// events are compared against it.
        /// </summary>
        private List<AudioDevice> _currentAudioOutputDevices;

        public string Name
        {
            get { return "Audio Manager"; }
        }

        public AudioManager(IAudioEndpointManager audioEndpointManager, IConfigManager configManager, IOutputManager outputManager)
        {
            _audioEndpointManager = audioEndpointManager;
            _configManager = configManager;
            _outputManager = outputManager;
        }

        public void Start()
        {
            _currentConfig = _configManager.Config;
            _currentAudioOutputDevices = RefreshAndGetAudioOutputDevices();
            
            _configManager.ConfigChanged += _configManager_ConfigChanged;
            _outputManager.OutputConfigurationChanged += _outputManager_OutputConfigurationChanged;
            SetAudioOutput(_currentConfig);
        }

        public void Stop()
        {
            _configManager.ConfigChanged -= _configManager_ConfigChanged;
            _outputManager.OutputConfigurationChanged -= _outputManager_OutputConfigurationChanged;
        }

        private void _outputManager_OutputConfigurationChanged(object sender, EventArgs e)
        {
            // This is kinda icky, but returns false if the audio devices are not the same.
            var availableDevices = RefreshAndGetAudioOutputDevices();
            if (!_currentAudioOutputDevices.Equals(availableDevices))
            {
                Log.Info("Audio Devices changed, setting audio output device.");
                // The record is replaced before reapplying, so the next comparison is made against
                // this list.
                _currentAudioOutputDevices = availableDevices;

                // Setting the audio output again when devices change keeps the ports in place: with A-1
                // output selected and only 1 projector connected, hot plugging another output 1 swapped
                // the ports (A-1 was audible and A-2 was not).
                SetAudioOutput(_currentConfig);
            }
        }

        private void _configManager_ConfigChanged(Config newConfig)
        {
            // Device types are compared by their ToString text, and volume is compared too. For
            // example, DisplayA to DisplayB, or volume 50 to 60, triggers a reapply, while a
            // config that changes only other settings just replaces _currentConfig.
            var isOutputDeviceDifferent = !_currentConfig.AudioOutputDevice.ToString().Equals(newConfig.AudioOutputDevice.ToString()) ||
                                          (_currentConfig.AudioOutputVolume != newConfig.AudioOutputVolume);
            // The config is stored whether or not audio changed, so a later output change
            // reapplies the latest config.
            _currentConfig = newConfig;

            if (isOutputDeviceDifferent)
            {
                Log.Info("Audio Output Device setting changed. Setting audio output device.");
                SetAudioOutput(_currentConfig);
            }
        }
       
        private List<AudioDevice> RefreshAndGetAudioOutputDevices()
        {
            _audioEndpointManager.RefreshAvailableAudioDevices();
            return _audioEndpointManager.GetAvailableAudioDevices();
        }

        private void SetAudioOutput(Config configFile)
        {
            Log.Info($"{configFile.AudioOutputDevice} - {configFile.AudioOutputVolume}");
            // Refreshing first means the logged default device reflects the current hardware.
            _audioEndpointManager.RefreshAvailableAudioDevices();
            if (_audioEndpointManager.DefaultOutputDevice != null)
                Log.Info(_audioEndpointManager.DefaultOutputDevice.ToString());
            else
                Log.Info("No default audio device.");

            Log.Info($"Setting Default Audio Device: {configFile.AudioOutputDevice}");
            // A device type that matches no case leaves the default device as it was, but the
            // volume below is still set.
            switch (configFile.AudioOutputDevice)
            {

                case AudioOutputDeviceType.LineOut:
                    _audioEndpointManager.SetLineOutAsDefaultDevice();
                    break;
                case AudioOutputDeviceType.DisplayA:
                    SetDisplayAudioWithFallback(" at Output A");
                    break;
                case AudioOutputDeviceType.DisplayB:
                    SetDisplayAudioWithFallback(" at Output B");
                    break;
            }

            Log.Debug($"Audio Device after Setting:");
            if (_audioEndpointManager.DefaultOutputDevice != null)
                Log.Info(_audioEndpointManager.DefaultOutputDevice.ToString());
            else
                Log.Info("No default audio device.");

            // Dividing by 100.0f scales the percentage to a float fraction, so a setting of 75
            // becomes 0.75f.
            var audioOutputVolume = configFile.AudioOutputVolume/100.0f;
            Log.Info($"Setting Volume to: {audioOutputVolume}");

            _audioEndpointManager.SetAudioOutputVolume(audioOutputVolume);
            Log.Debug($"Audio Output Volume after Setting: {_audioEndpointManager.GetAudioOutputVolume()}");
        }

        /// <summary>
        /// Any string other than " at Output A" is treated as Display B, with A as the fallback.
        /// </summary>
        private void SetDisplayAudioWithFallback(string output)
        {
            var isDisplayA = output.Equals(" at Output A");
            var fallbackOutput = isDisplayA ? " at Output B" : " at Output A";
            var display = isDisplayA ? "Display A" : "Display B";
            var fallbackDisplay = isDisplayA ? "Display B" : "Display A";
            

            // A false return means the display could not be set. The order is the requested
            // display, then the other display, then line out; for example, DisplayA missing tries
            // " at Output B" next.
            if (!_audioEndpointManager.SetDisplayAudioAsDefaultDevice(output))
            {
                Log.Info($"Failed to set Audio Output Device to {display}. Falling Back to {fallbackDisplay}.");
                if (!_audioEndpointManager.SetDisplayAudioAsDefaultDevice(fallbackOutput))
                {
                    Log.Info("Failed to set Audio Output Device to either display. Falling Back to Line Out.");
                    _audioEndpointManager.SetLineOutAsDefaultDevice();
                }
            }
        }
    }
}
