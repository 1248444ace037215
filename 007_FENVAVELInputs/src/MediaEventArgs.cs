using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// A class that contains environment, control, and data pertaining to a single frame or chunk of audio or video data.
	/// </summary>
	public class MediaEventArgs : EventArgs
	{
		public enum EventType
		{
			MediaData,
			VideoStreamReset,
			VideoPlaybackControl // play, pause, stop, scrub
		}

		/// <summary>
		/// Builds a MediaData event. command and parameter keep their default values.
		/// </summary>
		public MediaEventArgs(IInput input, MediaData mediaData, bool resetRequested = false)
		{
			this.Input = input;
			this.mediaData = mediaData;
			this.resetRequested = resetRequested;
			type = EventType.MediaData;
		}

		/// <summary>
		/// Builds a playback-control event. mediaData stays null and resetRequested stays false.
		/// </summary>
		public MediaEventArgs(IInput input, VideoControlCommand command, long parameter = 0)
		{
			this.type = EventType.VideoPlaybackControl;
			this.Input = input;
			this.command = command;
			this.parameter = parameter;
		}

		public EventType type
		{
			get;
			set;
		}

		public IInput Input;
		public MediaData mediaData;
		public bool resetRequested;
		public VideoControlCommand command;
		public long parameter;
	};
}
