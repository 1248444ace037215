namespace FENVAVEL.Inputs
{
	public enum VideoControlCommand
	{
		Play,
		Pause,
		ClearBuffer,
		SetAudioVolume,
		SetAudioMute,
		/// <summary>
		/// Finished marks the end of the stream rather than being a user command.
		/// </summary>
		Finished,
		Volume = SetAudioVolume,
		Mute = SetAudioMute
	}
}
