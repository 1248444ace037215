/*
 * Forwards line-in and microphone mute requests to the audio library's muter and passes its
 * boolean result back unchanged.
 */
using calrevelAudio = ValreTro.Audio.UbiIppAudioLibrary;

namespace ValreTro.Roles.Encoder
{
    public class AudioMuter
    {
        public static bool MuteLineIn(bool mute)
        {
            return calrevelAudio.AudioMuter.MuteLineIn(mute);
        }

        public static bool MuteMic(bool mute)
        {
            return calrevelAudio.AudioMuter.MuteMic(mute);
        }

    }
}
