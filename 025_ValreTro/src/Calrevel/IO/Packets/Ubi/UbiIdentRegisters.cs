namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Word indexes of the identification packet's registers. Their real positions are the firmware's
	/// layout and are not in the code, so the members carry plain consecutive values.
	/// </summary>
	public enum UbiIdentRegisters
	{
		ModType,
		FPGAFabricRevision,
		FPGAFabricBuild,
		FirmwareVersion,
		FirmwareBuild,
		FPGADeviceID,
		FPGAPortNumber
	}
}
