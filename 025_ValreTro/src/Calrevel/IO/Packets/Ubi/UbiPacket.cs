/*
 * Every Ubi packet carries a 500-byte payload, read as 250 16-bit words.
 */
namespace Calrevel.IO.Packets.Ubi
{
	public class UbiPacket : ChangeMonitoringPacket
	{
		public UbiPacket(PacketType type)  : base(type)
		{ }

		public override int DataBytes { get { return 500; } }
		public override int DataWords { get { return 250; } }
	}
}
