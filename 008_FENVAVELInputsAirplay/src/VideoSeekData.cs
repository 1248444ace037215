/*
 * Holds the target position, in seconds, sent with IConnection's VideoSeek event.
 */
namespace FENVAVEL.Inputs.Airplay
{
    public class VideoSeekData
    {
        public double SeekPositionInSeconds { get; private set; }
        public VideoSeekData(double seekPositionInSeconds)
        {
            SeekPositionInSeconds = seekPositionInSeconds;
        }

        public override string ToString()
        {
            // Returns just the number, in the current culture's format.
            return SeekPositionInSeconds.ToString();
        }
    }
}
