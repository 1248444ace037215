namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Marks an identification packet. No caller uses a member through it.
	/// </summary>
	public interface IIdentPacket
	{
	}
}
