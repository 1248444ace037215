/*
 * Maps the Ubi identification packet's registers to module type, FPGA and firmware numbers as
 * ints. The constructor tags the packet as Ident.
 */
using DIO = System.IO;
using Calrevel.Common;
using ValreTro.Common;


namespace Calrevel.IO.Packets.Ubi
{
	public class UbiIdentPacket : UbiPacket, IIdentPacket
	{
		/// <summary>
		/// ModType has no setter, so it only reflects data already in its register.
		/// </summary>
		public ModuleType ModType { get { return (ModuleType)this[(int)UbiIdentRegisters.ModType]; } }
		/// <summary>
		/// The int setters keep only the low 16 bits through the ushort cast.
		/// </summary>
		public int FPGAFabricRevision { get { return this[(int)UbiIdentRegisters.FPGAFabricRevision]; } set { this[(int)UbiIdentRegisters.FPGAFabricRevision] = (ushort)value; } }
		public int FPGAFabricBuild { get { return this[(int)UbiIdentRegisters.FPGAFabricBuild]; } set { this[(int)UbiIdentRegisters.FPGAFabricBuild] = (ushort)value; } }
		public int FirmwareVersion { get { return this[(int)UbiIdentRegisters.FirmwareVersion]; } set { this[(int)UbiIdentRegisters.FirmwareVersion] = (ushort)value; } }
		public int FirmwareBuild { get { return this[(int)UbiIdentRegisters.FirmwareBuild]; } set { this[(int)UbiIdentRegisters.FirmwareBuild] = (ushort)value; } }
		public int FPGADeviceID { get { return this[(int)UbiIdentRegisters.FPGADeviceID]; } set { this[(int)UbiIdentRegisters.FPGADeviceID] = (ushort)value; } }
		public int FPGAPortNumber { get { return this[(int)UbiIdentRegisters.FPGAPortNumber]; } set { this[(int)UbiIdentRegisters.FPGAPortNumber] = (ushort)value; } }

		public UbiIdentPacket()
			: base(PacketType.Ident)
		{
			// Do not initialize Mode.  The hardware needs to know that this packet is an Ident packet!
		}
	}
}
