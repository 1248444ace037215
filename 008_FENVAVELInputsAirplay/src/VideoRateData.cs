/*
 * Holds the playback rate sent with IConnection's VideoRate event.
 */
namespace FENVAVEL.Inputs.Airplay
{
    public class VideoRateData
    {
        public double PlaybackRate { get; private set; }
        public VideoRateData(double playbackRate)
        {
            PlaybackRate = playbackRate;
        }

        public override string ToString()
        {
            // Gives only the bare number, formatted in the current culture.
            return PlaybackRate.ToString();
        }
    }
}
