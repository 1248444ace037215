using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// Contains an array of data, possibly a complete frame
	/// </summary>
	public class H264Frame : MediaData
	{
		public bool decodable = true;

		/// <summary>
		/// Number of packets which were lost before this frame arrived
		/// </summary>
		public int numPacketsLost = 0;
		/// <summary>
		/// Average fraction (0 to 1) of packets lost during this frame
		/// </summary>
		public double averagePacketLossFraction = 0;

		public NalUnit NalType
		{
			get
			{
				return GetNalUnitType(0);
			}
		}

		public byte[] FrameData
		{
			get { return media; }
			set { media = value; }
		}

		/// <summary>
		/// The byte after the first 0x01 at or after offset is the NAL header, and bits 0x60 there
		/// are a nonzero reference indicator. With no 0x01 found the index is -1, so media[0] is
		/// read. A 0x01 in the last byte makes the read go past the end and throw.
		/// </summary>
		public bool IsRefFrame(int offset = 0)
		{
			if (media == null) throw new NullReferenceException();

			int startBitIndex = FindStartBit(offset);
			return (media[startBitIndex + 1] & 0x60) > 0;
		}

		/// <summary>
		/// Uses the same low-five-bit mapping as FrameInfo.SetNALUnitType. It returns Unknown when
		/// media is null or holds no 0x01 byte.
		/// </summary>
		private NalUnit GetNalUnitType(int offset = 0)
		{
			if (media != null)
			{
				int startBitIndex = FindStartBit(offset);
				if (startBitIndex >= 0 && startBitIndex + 1 < media.Length)
				{
					switch (media[startBitIndex + 1] & 0x1F)
					{
						case 0x05:
							return NalUnit.IFrame;
						case 0x01:
							return NalUnit.PFrame;
						case 0x08:
							return NalUnit.PPS;
						case 0x07:
							return NalUnit.SPS;
						case 0x09:
							return NalUnit.AUD;
						case 0x06:
							return NalUnit.SEI;
						default:
							return NalUnit.Unknown;
					}
				}
			}

			return NalUnit.Unknown;
		}

		/// <summary>
		/// Steps through the buffer two bytes at a time and returns the type of the first NAL unit
		/// that is neither AUD nor SEI. isRefFrame comes from that same unit, so a leading
		/// delimiter or SEI does not decide the frame type.
		/// </summary>
		public NalUnit GetFrameType(out bool isRefFrame)
		{
			isRefFrame = false;
			if (media == null) return NalUnit.Unknown;

			for (int i = 0; i <= media.Length; i += 2)
			{
				NalUnit thisType = GetNalUnitType(i);
				if (thisType != NalUnit.AUD && thisType != NalUnit.SEI)
				{
					isRefFrame = FindStartBit(i) + 1 < media.Length && IsRefFrame(i);
					return thisType;
				}
			}

			return NalUnit.Unknown;
		}

		/// <summary>
		/// Returns the index of the first 0x01 byte at or after offset, or -1 if there is none or
		/// media is null.
		/// </summary>
		private int FindStartBit(int offset = 0)
		{
			if (media != null)
			{
				for (int i = offset; i < media.Length; i++)
				{
					if (media[i] == 0x01)
					{
						return i;
					}
				}
			}
			return -1;
		}
	}
}
