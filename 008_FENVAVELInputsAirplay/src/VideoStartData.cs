/*
 * Holds the URL to play plus the position and rate to start at, sent with IConnection's VideoStart
 * event.
 */
namespace FENVAVEL.Inputs.Airplay
{
    public class VideoStartData
    {
        public string Url { get; private set; }
        public double StartPosition { get; private set; }
        public double StartRate { get; private set; }
        public VideoStartData(string url, double startPosition, double startRate)
        {
            Url = url;
            StartPosition = startPosition;
            StartRate = startRate;
        }

        public override string ToString()
        {
            // Prints the position before the URL, unlike the constructor's argument order.
            return string.Format("StartPosition: {0} URL:{1} Rate:{2}",StartPosition,Url,StartRate);
        }
    }
}
