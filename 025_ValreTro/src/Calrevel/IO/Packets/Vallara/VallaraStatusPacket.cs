using Calrevel.IO.Packets.Ubi;

namespace Calrevel.IO.Packets.Vallara
{
	// 034's name for UbiStatusPacket ("Vallara" is the other spelling of "Ubi"); adds nothing.
	public class VallaraStatusPacket : UbiStatusPacket
	{
	}
}
