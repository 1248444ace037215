/*
 * Holds playback position, duration and pause state, which handlers of IConnection's VideoQuery
 * event return rather than receive.
 */
using System;

namespace FENVAVEL.Inputs.Airplay
{
    public class VideoQueryData
    {
        public double PositionInSeconds { get; private set; }
        public double DurationInSeconds { get; private set; }
        public bool IsPaused { get; private set; }
        public VideoQueryData(double positionInSeconds, double durationInSeconds, bool isPaused)
        {
            PositionInSeconds = positionInSeconds;
            DurationInSeconds = durationInSeconds;
            IsPaused = isPaused;
        }

        public override string ToString()
        {
            // Formats both doubles with the current culture, since String.Format gets no format
            // provider.
            return String.Format("Position: {0}s Duration: {1}s IsPaused:{2}", PositionInSeconds, DurationInSeconds, IsPaused);
        }
    }
}
