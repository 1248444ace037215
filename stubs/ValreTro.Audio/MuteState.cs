// STAND-IN: ValreTro.Audio.UbiIppAudioLibrary.MuteState (native audio library): the mute state of an input.
namespace ValreTro.Audio.UbiIppAudioLibrary
{
    public enum MuteState
    {
        Muted,
        UnMuted
    }
}
