namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Module kind reported in the identification packet's ModType register. The firmware's codes are not in the code and no caller names a member, so the enum has
	/// none; values pass through as numbers.
	/// </summary>
	public enum ModuleType
	{
	}
}
