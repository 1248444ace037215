// STAND-IN: ValreTro.Audio.UbiAudioEndpointHelper.IAudioEndpointManager (native audio library):
// the Windows audio output endpoints, the members the server calls.
using System.Collections.Generic;

namespace ValreTro.Audio.UbiAudioEndpointHelper
{
    public interface IAudioEndpointManager
    {
        AudioDevice DefaultOutputDevice { get; }

        void RefreshAvailableAudioDevices();

        List<AudioDevice> GetAvailableAudioDevices();

        bool SetLineOutAsDefaultDevice();

        /// <summary>
        /// Makes the display audio device whose name ends with the given text (" at Output A")
        /// the default output.
        /// </summary>
        bool SetDisplayAudioAsDefaultDevice(string output);

        void SetAudioOutputVolume(float volume);

        float GetAudioOutputVolume();
    }
}
