using System;

namespace Calrevel.Quateza
{
    /// <summary>
    /// Switches the audio of the local inputs, so a meeting can mute them and bring back the one
    /// that played before.
    /// </summary>
    public interface IAudioManager
    {
        /// <summary>
        /// Turns off the audio of every input; returns the ID of an input that had audio on, or
        /// null if none had.
        /// </summary>
        Guid? DisableAllAudioAndReturnIdOfPrevouslyEnabledAudio();

        void EnableAudio(Guid inputId, bool isAudioEnabled);
    }
}
