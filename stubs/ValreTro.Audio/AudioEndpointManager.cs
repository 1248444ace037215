// STAND-IN: ValreTro.Audio.UbiAudioEndpointHelper.AudioEndpointManager (native audio library). The
// real one enumerates the Windows Core Audio output endpoints and switches the default one. No
// audio endpoint exists here: the device list is empty, there is no default device, every switch
// fails, and the volume is only kept. The server constructs it with three nulls.
using System.Collections.Generic;

namespace ValreTro.Audio.UbiAudioEndpointHelper
{
    public class AudioEndpointManager : IAudioEndpointManager
    {
        private float _volume;

        public AudioEndpointManager(string lineOutDeviceName, string displayDeviceName, string excludedDeviceName)
        {
        }

        public AudioDevice DefaultOutputDevice
        {
            get { return null; }
        }

        public void RefreshAvailableAudioDevices()
        {
        }

        public List<AudioDevice> GetAvailableAudioDevices()
        {
            return new List<AudioDevice>();
        }

        public bool SetLineOutAsDefaultDevice()
        {
            return false;
        }

        public bool SetDisplayAudioAsDefaultDevice(string output)
        {
            return false;
        }

        public void SetAudioOutputVolume(float volume)
        {
            _volume = volume;
        }

        public float GetAudioOutputVolume()
        {
            return _volume;
        }
    }
}
