namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Status LED pattern. UbiConfigPacket.LEDMode keeps it in the high byte of LEDLight1 and reads
	/// that byte back unshifted, so the values are the high-byte codes its setter writes.
	/// </summary>
	public enum UbiLedMode
	{
		Solid = 0x0000,
		Blink = 0x0100,
		Ramp = 0x0200,
		SawTooth = 0x0300,
	}
}
