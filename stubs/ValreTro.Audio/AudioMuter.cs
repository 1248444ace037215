// STAND-IN: ValreTro.Audio.UbiIppAudioLibrary.AudioMuter (native audio library). The real one sets the mute
// of the Windows line-in and microphone endpoints; here there is no endpoint, so each request is kept as a
// flag and reported back by IsLineInMuted/IsMicMuted.
namespace ValreTro.Audio.UbiIppAudioLibrary
{
    public class AudioMuter
    {
        static volatile bool lineInMuted;
        static volatile bool micMuted;

        public static bool MuteLineIn(bool mute)
        {
            lineInMuted = mute;
            return true;
        }

        public static bool MuteMic(bool mute)
        {
            micMuted = mute;
            return true;
        }

        public static MuteState IsLineInMuted()
        {
            return lineInMuted ? MuteState.Muted : MuteState.UnMuted;
        }

        public static MuteState IsMicMuted()
        {
            return micMuted ? MuteState.Muted : MuteState.UnMuted;
        }
    }
}
