namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// HDCP capabilities of an input channel (Input1/2HDCPCapabilities registers). The firmware's codes are not in the code and no caller names a member, so the enum has
	/// none; values pass through as numbers.
	/// </summary>
	public enum UbiHDCPCapbilities
	{
	}
}
