/*
 * Records where one H.264 NAL unit sits in a buffer, and its type.
 */
namespace FENVAVEL.Inputs
{
	public class FrameInfo
	{
		private NalUnit nalUnit = NalUnit.Unknown;

		public NalUnit NalType
		{
			get { return this.nalUnit; }
		}

		/// <summary>
		/// Only the low five bits pick the type, so 0x65 &amp; 0x1F = 5 gives IFrame.
		/// </summary>
		public void SetNALUnitType(byte startBit)
		{
			switch (startBit & 0x1F)
			{
				case 0x05:
					this.nalUnit = NalUnit.IFrame;
					break;
				case 0x01:
					this.nalUnit = NalUnit.PFrame;
					break;
				case 0x08:
					this.nalUnit = NalUnit.PPS;
					break;
				case 0x07:
					this.nalUnit = NalUnit.SPS;
					break;
				case 0x09:
					this.nalUnit = NalUnit.AUD;
					break;
				case 0x06:
					this.nalUnit = NalUnit.SEI;
					break;
				default:
					this.nalUnit = NalUnit.Unknown;
					break;
			}
		}

		public int Offset;
		public int TotalLength;
		public int FrameOffset;
		public H264Frame Frame;

		/// <summary>
		/// Subtracts the bytes between Offset and FrameOffset, so Offset 10, FrameOffset 14,
		/// TotalLength 100 gives 96.
		/// </summary>
		public int FrameLength
		{
			get { return this.TotalLength - (this.FrameOffset - this.Offset); }
		}
	}
}
