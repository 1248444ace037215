namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Kind of channel whose DataIO transfer flag is asked for. Only compared, never sent, so the
	/// values are plain consecutive ones.
	/// </summary>
	public enum UbiChannelType
	{
		Input,
		Output,
		Convert,
	}
}
