using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// Event arguments carrying a single piece of media data.
	/// </summary>
	public class MediaDataBaseEventArgs : EventArgs
	{
		/// <summary>
		/// The media data this event carries.
		/// </summary>
		public MediaData mediaData;
	}
}
