using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// A resetLayout value of true tells listeners that the frame layout may have changed, for
	/// example its size or format.
	/// </summary>
	public delegate void VideoFrameReceivedHandler(IInput input, Boolean resetLayout, UncompressedVideoFrame frame);

	public interface IRgbInput : IInput
	{
		/// <summary>
		/// This event is raised if a new uncompressed video frame has been received from a video source.
		/// </summary>
		event VideoFrameReceivedHandler VideoFrameAvailable;
	}
}
