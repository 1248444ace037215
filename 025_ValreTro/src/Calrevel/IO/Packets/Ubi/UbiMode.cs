namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Operating mode held in the Mode register of the configuration packet. The firmware's codes are not in the code and no caller names a member, so the enum has
	/// none; values pass through as numbers.
	/// </summary>
	public enum UbiMode
	{
	}
}
