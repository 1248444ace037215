using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// Contains an array of data, possibly a complete frame
	/// </summary>
	public class H264FrameEventArgs : EventArgs
	{
		/// <summary>
		/// The frame this event carries.
		/// </summary>
		public H264Frame h264Frame;
	}
}
