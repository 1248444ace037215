namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Write flag word of a DataIO packet, also the board's reply to a write. NoError is 0, as the
	/// callers state ("The 0 indicates Successful write operation"); the other firmware codes are
	/// not in the code, so they carry plain consecutive values.
	/// </summary>
	public enum DataIOWriteFlag : ushort
	{
		NoError,
		WriteData,
		WriteDataUbi,
		Erase,
		OperationComplete,
		RGBAToNV12,
		WriteUbiSpecialFirmware,
	}
}
