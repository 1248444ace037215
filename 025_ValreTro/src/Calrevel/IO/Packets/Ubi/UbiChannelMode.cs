namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Mode of an input channel (Chnl1Mode, Chnl2Mode registers). The firmware's codes are not in the code and no caller names a member, so the enum has
	/// none; values pass through as numbers.
	/// </summary>
	public enum UbiChannelMode
	{
	}
}
