/*
 * Holds the position and duration in seconds that a handler of the VideoScrub event returns;
 * unlike VideoQueryData, it has no pause flag.
 */
using System;
namespace FENVAVEL.Inputs.Airplay
{
    public class VideoScrubData
    {
        public double PositionInSeconds { get; private set; }
        public double DurationInSeconds { get; private set; }
        public VideoScrubData(double positionInSeconds, double durationInSeconds)
        {
            PositionInSeconds = positionInSeconds;
            DurationInSeconds = durationInSeconds;
        }

        public override string ToString()
        {
            return String.Format("Position {0}s Duration {1}s", PositionInSeconds, DurationInSeconds);
        }
    }
}
