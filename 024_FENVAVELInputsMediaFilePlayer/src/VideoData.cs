/*
 * Holds a video's rotation and duration in seconds; both are set once by the constructor and are
 * read-only to outside code.
 */
namespace FENVAVEL.Inputs.MediaFilePlayer
{
	public class VideoData
	{
		public int Rotation { get; private set; }
		public double DurationInSeconds { get; private set; }

		public VideoData(int rotation, double durationInSeconds)
		{
			this.Rotation = rotation;
			this.DurationInSeconds = durationInSeconds;
		}
	}
}
