namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Read flag word of a DataIO packet. The firmware's codes are not in the code, so the members
	/// carry plain consecutive values; OperationComplete is 0, the value a new packet carries, so a
	/// packet built only for a write does not ask for a read.
	/// </summary>
	public enum DataIOReadFlag : ushort
	{
		OperationComplete,
		ReadData,
	}
}
