/*
 * An input that raises media events and takes playback position and status updates back.
 */
namespace FENVAVEL.Inputs
{
	public interface IH264Input : IInput
	{
		event MediaEventHandler MediaEvent;

		void setVideoPlayPosition(double playPosition_s, double cachedStartPosition_s, double cachedEndPosition_s);
		void updateVideoStatus(bool isInitialized, bool isPlaying, bool buffering, bool bufferNearlyFull, bool playComplete);
	}
}
