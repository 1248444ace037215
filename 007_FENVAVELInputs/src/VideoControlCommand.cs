namespace FENVAVEL.Inputs
{
	public enum VideoControlCommand
	{
		play,
		pause,
		stop,
		scrub,
		setVolume,
		mute,
		/// <summary>
		/// eof marks the end of the stream rather than being a user command.
		/// </summary>
		eof
	}
}
