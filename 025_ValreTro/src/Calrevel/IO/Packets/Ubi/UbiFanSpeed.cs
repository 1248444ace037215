namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Fan speed written to the fan registers of the configuration packet. The firmware's codes are
	/// not in the code, so the members carry plain consecutive values, slowest first.
	/// </summary>
	public enum UbiFanSpeed
	{
		Low,
		Medium,
		High,
		Highest,

		/// <summary>
		/// The server's name for full speed.
		/// </summary>
		FULL = Highest,
	}
}
