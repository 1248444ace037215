using System;
using System.IO;
using System.Text;
using FENVAVEL.Logging;

namespace Calrevel.Common
{
	[Serializable]
	public class EdidData
	{
		#region Constants
		/// <summary>
		/// Size of the base block. The checksum and validation only ever cover bytes 0 to 127 of
		/// it.
		/// </summary>
		private const int edidLength = 128;
		/// <summary>
		/// Size of the backing store, which is the base block plus one 128-byte extension. Equals,
		/// copyToRaw and ToByteArray all work on this length.
		/// </summary>
		private const int extendedEdidLength = 256;
		/// <summary>
		/// Byte offsets of the four 18-byte description blocks in the base block: 54 + 4 * 18 =
		/// 126. Block indexes 0 to 3 map onto these entries.
		/// </summary>
		private readonly int[] detailedTimingIndexes = new int[] { 54, 72, 90, 108 }; 
		#endregion
		#region Constructors

		/// <summary>
		/// Each section view keeps a reference to the same raw array, with its own start offset.
		/// The array must therefore never be replaced, only overwritten in place, or the views
		/// would go on editing a detached buffer.
		/// </summary>
		public EdidData()
			: base()
		{
			this.VendorInformation = new EdidVendorInformation(ref raw, 8);
			this.DisplayParameters = new EdidDisplayParameters(ref raw, 20);
			this.ColorCharacteristics = new EdidColorCharacteristics(ref raw, 25);
			this.EstablishedTimings = new EdidEstablishedTimings(this.Raw, 35);
			this.StandardTimings = new EdidStandardTimings(this.Raw, 38);
			this.ExtendedData = new EdidExtendedData(ref raw, edidLength);
			// An all-zero store gets a matching checksum byte, so Raw is self-consistent from
			// construction.
			UpdateChecksum();
		}
		/// <summary>
		/// Determines if another object represents the same value as this one
		/// </summary>
		/// <param name="obj">The other object to compare to</param>
		/// <returns>True if the other object represents the same value of this one</returns>
		public override bool Equals(object obj)
		{
			// Two objects are equal only when all 256 bytes match, extension area included.
			EdidData data = obj as EdidData;
			if (data == null)
				return false;

			for (int i = 0; i < extendedEdidLength; i++)
			{
				if (this.raw[i] != data.raw[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns a hashcode for this object, used to optimize comparsion
		/// </summary>
		/// <returns>The hashcode</returns>
		public override int GetHashCode()
		{
			// The hash is reference-based, so two objects that are equal by bytes can still hash
			// differently.
			return base.GetHashCode();
		}

		/// <summary>
		/// Copies a buffer source to the raw data store, keeping the data no larger than 256 bytes
		/// </summary>
		/// <param name="buffer">The buffer to copy from</param>
		protected void copyToRaw(byte[] buffer)
		{
			// Input longer than 256 bytes is truncated. Shorter input is copied as far as it goes.
			int targetCount = buffer.Length < extendedEdidLength ? buffer.Length : extendedEdidLength;
			// The store is cleared first so that bytes from earlier data never survive past the
			// end of a shorter buffer. A 128-byte buffer leaves the extension area all zero.
			Array.Clear(this.raw, 0, this.raw.Length);
			// This copies into the existing array rather than assigning a new one, which keeps the
			// section views attached.
			Array.Copy(buffer, 0, this.raw, 0, targetCount);
		}

		/// <summary>
		/// Constructs with a given buffer
		/// </summary>
		/// <param name="buffer">Buffer of data, being 128 or more bytes representing EDID</param>
		public EdidData(byte[] buffer)
			: this()
		{
			// Loading does not throw on bad data. Callers must check IsValidEdidData themselves.
			FromByteArray(buffer);
		}

		/// <summary>
		/// Constructs from a file
		/// </summary>
		/// <param name="fileName">The EDID file to load from, typically .bin, .dat</param>
		public EdidData(string fileName)
			: this()
		{
			// Load reports failure only through its return value, which is discarded here. A
			// missing or unreadable file leaves the all-zero store with its checksum.
			Load(fileName);
		}
		/// <summary>
		/// Copies the user detailed timings from the one specified
		/// </summary>
		/// <param name="copyFrom">The object to copy from</param>
		public void CopyUserDetailedTimings(EdidData copyFrom)
		{
			// Only the first two description blocks are copied. Blocks 2 and 3 keep their current
			// bytes.
			SetDescriptionBlock(copyFrom, 0);
			SetDescriptionBlock(copyFrom, 1);
		}
		#endregion
		#region Data

		/// <summary>
		/// Vendor information
		/// </summary>
		public EdidVendorInformation VendorInformation;

		/// <summary>
		/// Display parameters
		/// </summary>
		public EdidDisplayParameters DisplayParameters;

		/// <summary>
		/// Color characteristics
		/// </summary>
		public EdidColorCharacteristics ColorCharacteristics;

		/// <summary>
		/// Established timings
		/// </summary>
		public EdidEstablishedTimings EstablishedTimings;

		/// <summary>
		/// Standard timings
		/// </summary>
		public EdidStandardTimings StandardTimings;

		/// <summary>
		/// Full EDID data as bytes, all data and checksums
		/// </summary>
		protected byte[] raw = new byte[extendedEdidLength];

		/// <summary>
		/// Full EDID data as bytes, all data and checksums
		/// </summary>
		public byte[] Raw
		{
			get { return raw; }
		}

		/// <summary>
		/// EDID version major number
		/// </summary>
		public int VersionMajor
		{
			// Byte 18 holds the major version and byte 19 the minor. A setter value above 255
			// keeps only its low 8 bits.
			get { return raw[18]; }
			set { raw[18] = (byte)value; }
		}

		/// <summary>
		/// EDID version minor number
		/// </summary>
		public int VersionMinor
		{
			get { return raw[19]; }
			set { raw[19] = (byte)value; }
		}

		/// <summary>
		/// Does this EDID have extended data?
		/// </summary>

		public bool IsExtendedDataDefined
		{
			// Byte 126 is read as an extension count. Any non-zero count means extended data is
			// present.
			get { return raw[126] > 0; }
			// Setting this writes exactly 1 or 0, so any larger count is replaced. The checksum is
			// not updated here.
			set { raw[126] = value ? (byte)1 : (byte)0; }
		}

		/// <summary>
		/// Extended EDID data
		/// </summary>
		public EdidExtendedData ExtendedData;

		/// <summary>
		/// Validates the EDID data by comparing against the checksum
		/// </summary>
		public bool IsValidEdidData
		{
			// The whole 256-byte store is passed in, but only the first 128 bytes are checked.
			get { return isValidEdidData(this.raw); }
		}

		/// <summary>
		/// Gets a Edid Description Block at the 0-based index speicifed
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public DetailedDescriptionBase GetDescriptionBlock(int index)
		{
			// Only indexes 0 to 3 exist, which is one per entry in detailedTimingIndexes.
			if (index < 0 || index > 3)
				throw new ArgumentException("Specified index is outside of the allowed 0-3 range");

			// A block whose first two bytes are both zero is read as a monitor descriptor.
			// Otherwise the block is read as a detailed timing.
			EdidMonitorDescriptor monitorDescriptor = new EdidMonitorDescriptor(ref raw, detailedTimingIndexes[index]);

			if (monitorDescriptor.IsDefined())
				return monitorDescriptor;

			// The returned view writes straight into this object's raw array. Edits through it do
			// not update the checksum.
			return new EdidDetailedTimingDescription(ref raw, detailedTimingIndexes[index]);
		}

		/// <summary>
		/// Sets a description block based on another source for the 0-based index specified
		/// </summary>
		/// <param name="source">The source Edid data to copy from</param>
		/// <param name="blockIndex">The index to copy to</param>
		public void SetDescriptionBlock(EdidData source, int blockIndex)
		{
			// The source block is read from the same index of the source object, so blocks can
			// only be copied between like positions.
			SetDescriptionBlock(source.GetDescriptionBlock(blockIndex), blockIndex);
		}

		/// <summary>
		/// Sets a description block based on another source for the 0-based index specified
		/// </summary>
		/// <param name="source">The description block to copy from</param>
		/// <param name="blockIndex">The index to copy to</param>
		public void SetDescriptionBlock(DetailedDescriptionBase source, int blockIndex)
		{
			if (blockIndex < 0 || blockIndex > 3)
				throw new ArgumentException("Specified index is invalid");

			int destIndex = detailedTimingIndexes[blockIndex];
			// 18 bytes are copied from the source block's own offset. The source may be a
			// standalone 18-byte buffer at offset 0 or a view into another EDID store.
			Array.Copy(source.Raw, source.StartIndex, this.raw, destIndex, DetailedDescriptionBase.Length);
			// The checksum is refreshed because the copy changes bytes inside the checksummed
			// range.
			UpdateChecksum();
		}

		/// <summary>
		/// For edid data, each edid timing description uses 18 bytes.  Each block
		/// indicates a timing size/location
		/// </summary>
		public abstract class DetailedDescriptionBase
		{
			public override bool Equals(object obj)
			{
				DetailedDescriptionBase ddb = obj as DetailedDescriptionBase;
				if (ddb == null)
					return false;

				// Only the 18 bytes of each block are compared, so blocks at different offsets or
				// in different buffers can be equal.
				for (int i = 0; i < DetailedDescriptionBase.Length; i++)
				{
					byte bLocal = this.Raw[this.StartIndex + i];
					byte bRemote = ddb.Raw[ddb.StartIndex + i];
					if (bLocal != bRemote)
						return false;
				}
				return true;
			}

			public override int GetHashCode()
			{
			 	// The hash is reference-based, so two blocks that are equal by bytes can still
			 	// hash differently.
			 	return base.GetHashCode();
			}

			/// <summary>
			/// All blocks within a Vesa defined EDID are 18 bytes in size
			/// </summary>
			public const int Length = 18;

			/// <summary>
			/// The memory block from which this block was read
			/// </summary>
			public byte[] Raw;

			/// <summary>
			/// The offset within this memory block at which this description block starts
			/// </summary>
			public int StartIndex;

		}

		/// <summary>
		/// The edid specification uses this block for  video timing description
		/// </summary>
		[Serializable]
		public class EdidDetailedTimingDescription : DetailedDescriptionBase
		{
			public EdidDetailedTimingDescription()
			{
				// A default-constructed timing owns a private 18-byte buffer that is not attached
				// to any EDID store.
				this.Raw = new byte[DetailedDescriptionBase.Length];
				this.StartIndex = 0;
			}

			public EdidDetailedTimingDescription(ref byte[] buffer, int startReadIndex)
			{
				// The buffer is shared, not copied, so writes go straight into the caller's array.
				this.Raw = buffer;
				this.StartIndex = startReadIndex;
			}

			/// <summary>
			/// The pixel clock frequency in hertz
			/// </summary>
			public int PixelClockFrequency
			{
				// Stored little-endian in units of 10 kHz. For 148.5 MHz, bytes 0x02 and 0x3A give
				// 0x3A02 = 14850, and 14850 * 10000 = 148500000 Hz.
				get { return (Raw[StartIndex + 0] | (Raw[StartIndex + 1] << 8)) * 10000; }
				set
				{
					// Any value below 10 kHz is dropped by the integer division. Values above
					// 655.35 MHz lose high bits.
					int pixelClock = value / 10000;
					Raw[StartIndex + 0] = (byte)pixelClock;
					Raw[StartIndex + 1] = (byte)(pixelClock >> 8);
				}
			}

			/// <summary>
			/// The number of horizontal active display pixels
			/// </summary>
			public int HActive
			{
				get
				{
					byte readValue = Raw[StartIndex + 2];
					// The high nibble of byte 4 supplies bits 8 to 11. For example, byte 2 = 0x80
					// and byte 4 = 0x70 give 0x80 | 0x700 = 0x780 = 1920.
					byte assistValue = (byte)(Raw[StartIndex + 4] & (byte)0xF0);
					return readValue | (assistValue << 4);
				}
				set
				{
					Raw[StartIndex + 2] = (byte)value;
					// This clears only the high nibble, because the low nibble of byte 4 belongs
					// to HBlanking.
					Raw[StartIndex + 4] = (byte)(Raw[StartIndex + 4] & (byte)0x0F);
					// For 1920 = 0x780, 0x780 >> 4 = 0x78 and 0x78 & 0xF0 = 0x70, which puts bits
					// 8 to 11 back in the high nibble. Only 12 bits are kept, so the maximum is
					// 4095.
					Raw[StartIndex + 4] = (byte)(Raw[StartIndex + 4] | (byte)((value >> 4) & 0xF0));
				}
			}

			/// <summary>
			/// The number of horizontal blanking pixels
			/// </summary>
			public int HBlanking
			{
				get
				{
					byte readValue = Raw[StartIndex + 3];
					// The low nibble of byte 4 supplies bits 8 to 11. For example, 280 = 0x118 is
					// stored as byte 3 = 0x18 with low nibble 1.
					byte assistValue = (byte)(Raw[StartIndex + 4] & (byte)0x0F);
					return readValue | (assistValue << 8);
				}
				set
				{
					Raw[StartIndex + 3] = (byte)value;
					// The high nibble is kept because it carries the HActive high bits.
					Raw[StartIndex + 4] = (byte)(Raw[StartIndex + 4] & (byte)0xF0);
					Raw[StartIndex + 4] = (byte)(Raw[StartIndex + 4] | (byte)((value >> 8) & 0x0F));
				}
			}

			/// <summary>
			/// The number of vertical active display lines
			/// </summary>
			public int VActive
			{
				get
				{
					byte readValue = Raw[StartIndex + 5];
					// Same 12-bit layout as HActive, using byte 5 and the high nibble of byte 7.
					byte assistValue = (byte)(Raw[StartIndex + 7] & (byte)0xF0);
					return readValue | (assistValue << 4);
				}
				set
				{
					Raw[StartIndex + 5] = (byte)value;
					// The low nibble of byte 7 belongs to VBlanking and must survive this write.
					Raw[StartIndex + 7] = (byte)(Raw[StartIndex + 7] & (byte)0x0F);
					Raw[StartIndex + 7] = (byte)(Raw[StartIndex + 7] | (byte)((value >> 4) & 0xF0));
				}
			}

			/// <summary>
			/// The number of vertical blanking lines
			/// </summary>
			public int VBlanking
			{
				get
				{
					byte readValue = Raw[StartIndex + 6];
					// Same 12-bit layout as HBlanking, using byte 6 and the low nibble of byte 7.
					byte assistValue = (byte)(Raw[StartIndex + 7] & (byte)0x0F);
					return readValue | (assistValue << 8);
				}
				set
				{
					Raw[StartIndex + 6] = (byte)value;
					// The high nibble of byte 7 belongs to VActive and must survive this write.
					Raw[StartIndex + 7] = (byte)(Raw[StartIndex + 7] & (byte)0xF0);
					Raw[StartIndex + 7] = (byte)(Raw[StartIndex + 7] | (byte)((value >> 8) & 0x0F));
				}
			}

			/// <summary>
			/// The horizontal sync offset to apply, in pixels
			/// </summary>
			public int HSyncOffset
			{
				get
				{
					byte readValue = Raw[StartIndex + 8];
					// Bits 7 and 6 of byte 11 become bits 8 and 9 of the value, so the range is 0
					// to 1023.
					byte assistValue = (byte)(Raw[StartIndex + 11] & (byte)0xC0);
					return readValue | (assistValue << 2);
				}
				set
				{
					Raw[StartIndex + 8] = (byte)value;
					// Byte 11 packs the high bits of all four sync fields, so each setter clears
					// only its own two bits.
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] & (byte)0x3F);
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] | (byte)((value >> 2) & 0xC0));
				}
			}

			/// <summary>
			/// The horizontal sync pulse width, in pixels
			/// </summary>
			public int HSyncPulseWidth
			{
				get
				{
					byte readValue = Raw[StartIndex + 9];
					// Bits 5 and 4 of byte 11 become bits 8 and 9 of the value.
					byte assistValue = (byte)(Raw[StartIndex + 11] & (byte)0x30);
					return readValue | (assistValue << 4);
				}
				set
				{
					Raw[StartIndex + 9] = (byte)value;
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] & (byte)0xCF);
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] | (byte)((value >> 4) & 0x30));
				}
			}



			/// <summary>
			/// The vertical sync offset, in scanlines
			/// </summary>
			public int VSyncOffset
			{
				get
				{
					// The high nibble of byte 10 gives bits 0 to 3. Bits 3 and 2 of byte 11 give
					// bits 4 and 5, so the range is 0 to 63.
					byte readValue = (byte)((Raw[StartIndex + 10] & (byte)0xF0) >> 4);
					byte assistValue = (byte)((Raw[StartIndex + 11] & (byte)0x0C) << 2);
					return readValue | assistValue;
				}
				set
				{
					// The low nibble of byte 10 holds VSyncPulseWidth and is preserved.
					Raw[StartIndex + 10] = (byte)(Raw[StartIndex + 10] & (byte)0x0F);
					Raw[StartIndex + 10] = (byte)(Raw[StartIndex + 10] | (byte)((value << 4) & 0xF0));
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] & (byte)0xF3);
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] | (byte)((value >> 2) & 0x0C));
				}
			}

			/// <summary>
			/// The vertical sync pulse width, in scanlines
			/// </summary>
			public int VSyncPulseWidth
			{
				get
				{
					// The low nibble of byte 10 gives bits 0 to 3. Bits 1 and 0 of byte 11 give
					// bits 4 and 5.
					byte readValue = (byte)(Raw[StartIndex + 10] & (byte)0x0F);
					byte assistValue = (byte)((Raw[StartIndex + 11] & (byte)0x03) << 4);
					return readValue | assistValue;
				}
				set
				{
					// The high nibble of byte 10 holds VSyncOffset and is preserved.
					Raw[StartIndex + 10] = (byte)(Raw[StartIndex + 10] & (byte)0xF0);
					Raw[StartIndex + 10] = (byte)(Raw[StartIndex + 10] | (byte)(value & 0x0F));
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] & (byte)0xFC);
					Raw[StartIndex + 11] = (byte)(Raw[StartIndex + 11] | (byte)((value >> 4) & 0x03));
				}
			}

			/// <summary>
			/// The horizontal image size in mm, 0 if unknown
			/// </summary>
			public int HImageSizeInMM
			{
				get
				{
					byte readValue = Raw[StartIndex + 12];
					// The high nibble of byte 14 supplies bits 8 to 11, shared with VImageSizeInMM
					// in the low nibble.
					byte assistValue = (byte)(Raw[StartIndex + 14] & (byte)0xF0);
					return readValue | (assistValue << 4);
				}
				set
				{
					Raw[StartIndex + 12] = (byte)value;
					Raw[StartIndex + 14] = (byte)(Raw[StartIndex + 14] & (byte)0x0F);
					Raw[StartIndex + 14] = (byte)(Raw[StartIndex + 14] | (byte)((value >> 4) & 0xF0));
				}
			}

			/// <summary>
			/// The image vertical size in mm, 0 if unknown
			/// </summary>
			public int VImageSizeInMM
			{
				get
				{
					byte readValue = Raw[StartIndex + 13];
					// The low nibble of byte 14 supplies bits 8 to 11.
					byte assistValue = (byte)(Raw[StartIndex + 14] & (byte)0x0F);
					return readValue | (assistValue << 8);
				}
				set
				{
					Raw[StartIndex + 13] = (byte)value;
					Raw[StartIndex + 14] = (byte)(Raw[StartIndex + 14] & (byte)0xF0);
					Raw[StartIndex + 14] = (byte)(Raw[StartIndex + 14] | (byte)((value >> 8) & 0x0F));
				}
			}

			/// <summary>
			/// The border size to apply to the horizontal active in pixels
			/// </summary>
			public int HBorderSize
			{
				get { return Raw[StartIndex + 15]; }
				set { Raw[StartIndex + 15] = (byte)value; }
			}

			/// <summary>
			/// The border size to apply to the vertical active in scanlines
			/// </summary>
			public int VBorderSize
			{
				get { return Raw[StartIndex + 16]; }
				set { Raw[StartIndex + 16] = (byte)value; }
			}

			/// <summary>
			/// Is the signal defined as interlaced, if not specified signal is assumed to be progressive
			/// </summary>
			public bool Interlaced
			{
				// Bit 7 of byte 17. The stereo and sync bits in the same byte are left untouched
				// by this setter.
				get { return (Raw[StartIndex + 17] & 0x80) > 0; }
				set
				{
					if (value)
						Raw[StartIndex + 17] |= 0x80;
					else
						Raw[StartIndex + 17] &= 0x7F;
				}
			}

			/// <summary>
			/// The stereo mode to use
			/// </summary>
			public EdidStereoMode StereoMode
			{
				get
				{
					// get three bits
					bool bit1 = (Raw[StartIndex + 17] & 0x40) > 0;
					// Stereo mode is encoded across non-adjacent bits 6, 5 and 0 of byte 17.
					bool bit2 = (Raw[StartIndex + 17] & 0x20) > 0;
					bool bit3 = (Raw[StartIndex + 17] & 0x01) > 0;

					if (!bit1 && bit2 && !bit3)
						return EdidStereoMode.FieldSequential_RightImageOn1;
					else if (bit1 && !bit2 && !bit3)
						return EdidStereoMode.FieldSequential_LeftImageOn1;
					else if (!bit1 && bit2 && bit3)
						return EdidStereoMode.Interleaved2Way_RightImageOnEvenLines;
					else if (bit1 && !bit2 && bit3)
						return EdidStereoMode.Interleaved2Way_LeftImageOnEvenLines;
					else if (bit1 && bit2 && !bit3)
						return EdidStereoMode.Interleaved4Way;
					else if (bit1 && bit2 && bit3)
						return EdidStereoMode.SideBySideInterleaved;
					else
						return EdidStereoMode.Off;
				}
				set
				{
					bool bit1, bit2, bit3;

					switch (value)
					{
						case EdidStereoMode.FieldSequential_RightImageOn1: bit1 = false; bit2 = true; bit3 = false; break;
						case EdidStereoMode.FieldSequential_LeftImageOn1: bit1 = true; bit2 = false; bit3 = false; break;
						case EdidStereoMode.Interleaved2Way_RightImageOnEvenLines: bit1 = false; bit2 = true; bit3 = true; break;
						case EdidStereoMode.Interleaved2Way_LeftImageOnEvenLines: bit1 = true; bit2 = false; bit3 = true; break;
						case EdidStereoMode.Interleaved4Way: bit1 = true; bit2 = true; bit3 = false; break;
						case EdidStereoMode.SideBySideInterleaved: bit1 = true; bit2 = true; bit3 = true; break;
						default: bit1 = false; bit2 = false; bit3 = false; break;
					}
					// 0x9E clears exactly bits 6, 5 and 0, leaving interlace and sync bits intact.
					// An unknown enum value writes Off.
					Raw[StartIndex + 17] &= (byte)0x9E;

					if (bit3)
						Raw[StartIndex + 17] |= (byte)0x01;

					if (bit2)
						Raw[StartIndex + 17] |= (byte)0x20;

					if (bit1)
						Raw[StartIndex + 17] |= (byte)0x40;
				}
			}

			/// <summary>
			/// Sync method to use for the horizontal/vertical sync signals
			/// </summary>
			public EdidHSyncType HSyncType
			{
				get
				{
					bool bit1 = (Raw[StartIndex + 17] & (byte)0x10) > 0;
					bool bit2 = (Raw[StartIndex + 17] & (byte)0x08) > 0;
					if (!bit1 && !bit2)
						return EdidHSyncType.AnalogComposite;
					else if (!bit1 && bit2)
						return EdidHSyncType.BipolarAnalogComposite;
					else if (bit1 && !bit2)
						return EdidHSyncType.DigitalComposite;
					// Pattern 11 in bits 4 and 3, and any enum value not listed in the setter,
					// maps to DigitalSeperate.
					return EdidHSyncType.DigitalSeperate;
				}
				set
				{
					bool bit1, bit2;

					switch (value)
					{
						case EdidHSyncType.AnalogComposite: bit1 = false; bit2 = false; break;
						case EdidHSyncType.BipolarAnalogComposite: bit1 = false; bit2 = true; break;
						case EdidHSyncType.DigitalComposite: bit1 = true; bit2 = false; break;
						default: bit1 = true; bit2 = true; break;
					}

					// 0xE7 clears bits 4 and 3 only.
					Raw[StartIndex + 17] &= (byte)0xE7;

					if (bit1)
						Raw[StartIndex + 17] |= (byte)0x10;

					if (bit2)
						Raw[StartIndex + 17] |= (byte)0x08;
				}
			}



			/// <summary>
			/// The vertical sync polarity.  Only relevant for digital or analog separate
			/// </summary>
			public EdidPolarity VerticalPolarity
			{
				// Bit 2 of byte 17 is shared with Serrated, and bit 1 is shared with
				// HorizontalPolarity, CompositePolarity and SyncOnRGB. Which meaning applies
				// depends on HSyncType, and writing any of them changes the others.
				get { return (Raw[StartIndex + 17] & (byte)0x04) > 0 ? EdidPolarity.Positive : EdidPolarity.Negative; }
				set
				{
					if (value == EdidPolarity.Positive)
						Raw[StartIndex + 17] |= (byte)0x04;
					else
						Raw[StartIndex + 17] &= 0xFB;
				}
			}

			/// <summary>
			/// The horizontal sync polarity.  Only relevant for digital or analog separate
			/// </summary>
			public EdidPolarity HorizontalPolarity
			{
				get { return (Raw[StartIndex + 17] & (byte)0x02) > 0 ? EdidPolarity.Positive : EdidPolarity.Negative; }
				set
				{
					if (value == EdidPolarity.Positive)
						Raw[StartIndex + 17] |= (byte)0x02;
					else
						Raw[StartIndex + 17] &= 0xFD;
				}
			}

			/// <summary>
			/// Serration required, applies only to analog composite and bipolar analog composite
			/// </summary>
			public bool Serrated
			{
				get { return (Raw[StartIndex + 17] & (byte)0x04) > 0; }
				set
				{
					if (value)
						Raw[StartIndex + 17] |= (byte)0x04;
					else
						Raw[StartIndex + 17] &= 0xFB;
				}
			}

			/// <summary>
			/// The composite sync polarity.  Only relevant for digital composite or analog composite
			/// </summary>
			public EdidPolarity CompositePolarity
			{
				get { return (Raw[StartIndex + 17] & (byte)0x02) > 0 ? EdidPolarity.Positive : EdidPolarity.Negative; }
				set
				{
					if (value == EdidPolarity.Positive)
						Raw[StartIndex + 17] |= (byte)0x02;
					else
						Raw[StartIndex + 17] &= 0xFD;
				}
			}

			/// <summary>
			/// Is sync defined to be present on the R, G, and B channels (true), or 
			/// present only on the G channel (false)
			/// </summary>
			public bool SyncOnRGB
			{
				get { return (Raw[StartIndex + 17] & (byte)0x02) > 0; }
				set
				{
					if (value)
						Raw[StartIndex + 17] |= (byte)0x02;
					else
						Raw[StartIndex + 17] &= 0xFD;
				}
			}
		}
		/// <summary>
		/// EDID monitor description structure
		/// </summary>
		[Serializable]
		public class EdidMonitorDescriptor : DetailedDescriptionBase
		{
			/// <summary>
			/// Data tag type
			/// </summary>
			public EdidDataTagtype DataTagType
			{
				get
				{
					// The tag is byte 3. The first three bytes of a descriptor are the zero header
					// that IsDefined checks.
					byte tagByte = Raw[StartIndex + 3];
					switch (tagByte)
					{
						case 0xFF: return EdidDataTagtype.SerialNumber;
						case 0xFE: return EdidDataTagtype.ASCII;
						case 0xFD: return EdidDataTagtype.RangeLimits;
						case 0xFC: return EdidDataTagtype.Name;
						case 0xFB: return EdidDataTagtype.ColorPoint;
						case 0xFA: return EdidDataTagtype.StandardTimings;
						default:
							{
								// 0x11 to 0xF9 read as Undefined, while 0x00 to 0x10 read as
								// Custom.
								if (tagByte <= 0xF9 && tagByte >= 0x11) // values 17 (0x11) thru 249 (0xF9)
									return EdidDataTagtype.Undefined;
								else
									return EdidDataTagtype.Custom; // values 0 thru 16 (0x10) are manufacturer defined
							}
					}
				}
				set
				{
					switch (value)
					{
						case EdidDataTagtype.SerialNumber: Raw[StartIndex + 3] = 0xFF; break;
						case EdidDataTagtype.ASCII: Raw[StartIndex + 3] = 0xFE; break;
						case EdidDataTagtype.RangeLimits: Raw[StartIndex + 3] = 0xFD; break;
						case EdidDataTagtype.Name: Raw[StartIndex + 3] = 0xFC; break;
						case EdidDataTagtype.ColorPoint: Raw[StartIndex + 3] = 0xFB; break;
						case EdidDataTagtype.StandardTimings: Raw[StartIndex + 3] = 0xFA; break;
						// Undefined always writes 0xF9 and Custom always writes 0, so a
						// read-modify-write does not keep the original tag byte.
						case EdidDataTagtype.Undefined: Raw[StartIndex + 3] = 0xF9; break;
						default: Raw[StartIndex + 3] = 0; break; // 0-16 manufacturer defined byte
					}
				}
			}

			/// <summary>
			/// Data String
			/// </summary>
			public string DataString
			{
				// Text starts at byte 5 of the descriptor and spans at most 13 bytes.
				get { return this.readString(5); }
				set { writeString(value, 5); }
			}

			/// <summary>
			/// Determines if this block is defined
			/// </summary>
			/// <returns>True if this block is defined</returns>
			public bool IsDefined()
			{
				byte value1 = this.Raw[StartIndex];
				byte value2 = this.Raw[StartIndex + 1];
				// Only the first two bytes are checked, and a detailed timing must have a non-zero
				// pixel clock there. Byte 2 and the tag are not examined.
				if (value1 != 0x00 || value2 != 0x00)
					return false;
				return true;
			}

			/// <summary>
			/// Reads a string, using the offset specified as an offset to the 
			/// descriptor
			/// </summary>
			/// <param name="readOffset">Read offset from the beginning of the descriptor</param>
			/// <returns>The read string</returns>
			protected string readString(int readOffset)
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < EdidMonitorDescriptor.bytesInDescriptor; i++)
				{
					// Each byte maps to the char with the same code. Trailing 0x20 padding is not
					// trimmed, so it appears in the result.
					byte c = this.Raw[StartIndex + readOffset + i];

					//edid descriptors use 0x0A as a newline, and terminate after this character in the string
					if (c == 0x0A)
						break;

					sb.Append((char)c);
				}
				return sb.ToString();
			}

			/// <summary>
			/// Writes a string according to EDID structure, where 0x0A terminates the string 
			/// and unused bytes are padded with 0x20
			/// </summary>
			/// <param name="source">The string to write</param>
			/// <param name="writeOffset">The write offset from the beginning of the descriptor</param>
			protected void writeString(string source, int writeOffset)
			{
				for (int i = 0; i < EdidMonitorDescriptor.bytesInDescriptor; i++)
				{
					byte output;
					// A null source writes 13 spaces. A string of 13 or more characters fills all
					// bytes and gets no 0x0A terminator, and anything beyond 13 is cut off.
					if (source == null || i > source.Length)
						output = 0x20;
					else if (i == source.Length)
						output = (byte)'\n';
					else
						output = (byte)source[i];

					this.Raw[StartIndex + writeOffset + i] = output;
				}
			}

			#region Data

			// EDID v1.3 limits block size 18 bytes per block
			private const int bytesInMonitorDescriptor = 18;
			private const int bytesBeforeDataTagtype = 3;

			private const int bytesInDescriptor = 13;
			private const int descriptionStartOffset = 5;

			/// <summary>
			/// Monitor rang eoffset
			/// </summary>
			public EdidMonitorRangeLimits RangeLimits;

			/// <summary>
			/// Monitor Color Point, e.g., gamma, xy chromaticity offsets
			/// </summary>
			public EdidMonitorColorPoint ColorPoint;

			/// <summary>
			/// Monitor Standard timing 9th block
			/// </summary>
			public EdidStandardTimingDescription StandardTiming9;

			/// <summary>
			/// Monitor standard Timing 10th block
			/// </summary>
			public EdidStandardTimingDescription StandardTiming10;

			/// <summary>
			/// Monitor standard timing 11th block
			/// </summary>
			public EdidStandardTimingDescription StandardTiming11;

			/// <summary>
			/// Monitor standard timing 12th block
			/// </summary>
			public EdidStandardTimingDescription StandardTiming12;

			/// <summary>
			/// Monitor standard timing 13th block
			/// </summary>
			public EdidStandardTimingDescription StandardTiming13;

			/// <summary>
			/// Monitor standard timing 14th block
			/// </summary>
			public EdidStandardTimingDescription StandardTiming14;

			/// <summary>
			/// The Alphanumeric data string for this block
			/// </summary>
			public byte[] RawBytes = new byte[bytesInMonitorDescriptor];

			#endregion

			#region Constructors
			public EdidMonitorDescriptor()
			{

			}
			public EdidMonitorDescriptor(ref byte[] buffer, int startReadIndex)
			{
				this.Raw = buffer;
				this.StartIndex = startReadIndex;
				// These offsets are relative to StartIndex within the buffer.
				this.StandardTiming9 = new EdidStandardTimingDescription(ref this.Raw, this.StartIndex + descriptionStartOffset + 0);
				this.StandardTiming10 = new EdidStandardTimingDescription(ref this.Raw, this.StartIndex + descriptionStartOffset + 2);
				this.StandardTiming11 = new EdidStandardTimingDescription(ref this.Raw, this.StartIndex + descriptionStartOffset + 4);
				this.StandardTiming12 = new EdidStandardTimingDescription(ref this.Raw, this.StartIndex + descriptionStartOffset + 6);
				this.StandardTiming13 = new EdidStandardTimingDescription(ref this.Raw, this.StartIndex + descriptionStartOffset + 8);
				this.StandardTiming14 = new EdidStandardTimingDescription(ref this.Raw, this.StartIndex + descriptionStartOffset + 10);
				// ColorPoint, RangeLimits and the six standard timings all overlay the same bytes.
				// Which view is meaningful depends on DataTagType.
				this.ColorPoint = new EdidMonitorColorPoint(ref this.Raw, this.StartIndex + descriptionStartOffset);
				this.RangeLimits = new EdidMonitorRangeLimits(ref this.Raw, this.StartIndex + descriptionStartOffset);
			} 
			#endregion
		}

		[Serializable]
		public class EdidMonitorRangeLimits
		{
			private readonly byte[] raw;
			private readonly int startIndex;
			private const int secondaryGTFBytes = 6;

			public EdidMonitorRangeLimits()
				: base()
			{

			}
			public EdidMonitorRangeLimits(ref byte[] buffer, int startReadIndex)
			{
				this.raw = buffer;
				this.startIndex = startReadIndex;
			}

			/// <summary>
			/// Minimum supported Vertical refresh rate, 1 Hz
			/// </summary>
			public int MinVRefreshHz
			{
				get { return this.raw[this.startIndex + 0]; }
				set { this.raw[this.startIndex + 0] = (byte)value; }
			}

			/// <summary>
			/// Maximum supported Vertical refresh rate, in 1Hz
			/// </summary>
			public int MaxVRefreshHz
			{
				get { return this.raw[this.startIndex + 1]; }
				set { this.raw[this.startIndex + 1] = (byte)value; }
			}

			/// <summary>
			/// Minimum supported horizontal refresh rate, in 1kHz
			/// </summary>
			public int MinHRefreshKHz
			{
				get { return this.raw[startIndex + 2]; }
				set { this.raw[this.startIndex + 2] = (byte)value; }
			}

			/// <summary>
			/// Maximum supported horizontal refresh rate, in 1kHz
			/// </summary>
			public int MaxHRefreshKHz
			{
				get { return this.raw[this.startIndex + 3]; }
				set { this.raw[this.startIndex + 3] = (byte)value; }
			}

			/// <summary>
			/// Maximum supported pixel clock frequency, in MHz.  Note that this property
			/// actually only holds a multiple of 10MHz for accuracy
			/// </summary>
			public int MaxPixelClockMHz
			{
				get { return this.raw[this.startIndex + 4] * 10; }
				// Pixel clock is stored in 10 MHz steps. 165 is stored as 16 and reads back as
				// 160.
				set { this.raw[startIndex + 4] = (byte)(value / 10); }
			}

			/// <summary>
			/// Indicates a secondary GTF curve is supported
			/// </summary>
			public bool SecondaryGTFCurveSupported
			{
				get
				{
					// Bit 1 of byte 5. Setting it leaves the other bits of that byte as they are.
					return (this.raw[this.startIndex + 5] & 0x02) > 0;
				}
				set
				{
					if (value)
						this.raw[this.startIndex + 5] |= (byte)0x02;
					else
						this.raw[this.startIndex + 5] &= 0xFD;
				}
			}

			/// <summary>
			/// Gets the six raw GTF byte values
			/// </summary>
			public byte[] GTFParameters
			{
				get
				{
					// A fresh copy is returned, so changes to the array are not written back.
					byte[] gtfParameters = new byte[6];
					Array.Copy(
						this.raw,
						this.startIndex + 6,
						gtfParameters,
						0,
						6);
					return gtfParameters;
				}
			}
		}

		[Serializable]
		public class EdidMonitorColorPoint
		{
			private readonly byte[] raw;
			private readonly int startIndex;

			public EdidMonitorColorPoint()
				: base()
			{

			}
			public EdidMonitorColorPoint(ref byte[] buffer, int startReadIndex)
			{
				this.raw = buffer;
				this.startIndex = startReadIndex;
			}

			/// <summary>
			/// Monitor first white point index, not used if zero
			/// </summary>
			public int White1_Index
			{
				get { return this.raw[this.startIndex + 0]; }
				set { this.raw[this.startIndex + 0] = (byte)value; }
			}

			/// <summary>
			/// The first point white point x value
			/// </summary>
			public float White1_X
			{
				// The arguments are the high byte offset, the low byte offset and the bit position
				// of the two low bits. Each coordinate is 10 bits: 8 from the high byte and 2 from
				// the low byte.
				get { return this.getValue(2, 1, 6); }
				set { this.setValue(value, 2, 1, 6); }
			}

			/// <summary>
			/// The first white point y value
			/// </summary>
			public float White1_Y
			{
				get { return this.getValue(3, 1, 4); }
				set { this.setValue(value, 3, 1, 4); }
			}

			/// <summary>
			/// White1 gamma, (gamma*100) - 100
			/// </summary>
			public float White1_Gamma
			{
				get { return EdidData.EdidColorCharacteristics.Convert((ushort)this.raw[this.startIndex + 4]); }
				// This reuses the 10-bit chromaticity converter for the gamma byte.
				set { this.raw[this.startIndex + 4] = (byte)EdidData.EdidColorCharacteristics.Convert(value); }
			}

			/// <summary>
			/// Monitor second white point index, not used if zero
			/// </summary>
			public int White2_Index
			{
				get { return this.raw[this.startIndex + 5]; }
				set { this.raw[this.startIndex + 5] = (byte)value; }
			}

			/// <summary>
			/// The second point white point x value
			/// </summary>
			public float White2_X
			{
				get { return this.getValue(7, 6, 6); }
				set { this.setValue(value, 7, 6, 6); }
			}

			/// <summary>
			/// The second white point y value
			/// </summary>
			public float White2_Y
			{
				get { return this.getValue(8, 6, 4); }
				set { this.setValue(value, 8, 6, 4); }
			}

			/// <summary>
			/// White2 gamma, (gamma*100) - 100
			/// </summary>
			public float White2_Gamma
			{
				get { return EdidData.EdidColorCharacteristics.Convert((ushort)this.raw[this.startIndex + 9]); }
				set { this.raw[this.startIndex + 9] = (byte)EdidData.EdidColorCharacteristics.Convert(value); }
			}

			protected void setValue(float source, int highByteOffset, int lowByteOffset, int lowByteBitOffset)
			{
				ushort writeValue = EdidData.EdidColorCharacteristics.Convert(source);
				// With lowByteBitOffset 6 the mask is 0xC0, so only those two bits of the shared
				// low byte change.
				byte bitMask = (byte)(3 << lowByteBitOffset);
				this.raw[this.startIndex + lowByteOffset] &= (byte)~bitMask;
				this.raw[this.startIndex + lowByteOffset] |= (byte)((writeValue & 3) << lowByteBitOffset);

				// The high byte takes bits 2 to 9 of the packed value, and bits above 9 fall off
				// in the byte cast.
				this.raw[this.startIndex + highByteOffset] = (byte)(writeValue >> 2);
			}

			protected float getValue(int highByteOffset, int lowByteOffset, int lowByteBitOffset)
			{
				ushort readHighByte = (ushort)this.raw[this.startIndex + highByteOffset];
				ushort readLowByte = (ushort)this.raw[this.startIndex + lowByteOffset];
				ushort intermediate = 0x0000;
				// This rebuilds the 10-bit value as (high << 2) | (two low bits).
				intermediate |= (ushort)(readHighByte << 2);
				intermediate |= (ushort)((readLowByte >> lowByteBitOffset) & 3);

				return EdidData.EdidColorCharacteristics.Convert(intermediate);
			}
		}
		#endregion

		#region Methods

		#region Data Accessor Methods and classes
		/// <summary>
		/// Class contains serializable methods and structures for encoding the EDID
		/// vendor information
		/// </summary>
		[Serializable]
		public class EdidVendorInformation
		{
			#region Constructors
			/// <summary>
			/// Default constructor
			/// </summary>
			public EdidVendorInformation()
				: base()
			{
			}

			/// <summary>
			/// Constructs with a specified memory buffer and read index
			/// </summary>
			/// <param name="buffer">Memory source to read/write from</param>
			/// <param name="readStartIndex">Read start index for the specified buffer</param>
			public EdidVendorInformation(ref byte[] buffer, int readStartIndex)
			{
				this.raw = buffer;
				this.startIndex = readStartIndex;
			}
			#endregion
			/// <summary>
			/// Manufacturer ID
			/// </summary>
			public ushort ManufacturerID
			{
				get
				{
					// Stored little-endian. Bytes 0x10 and 0xAC read as 0xAC10.
					return (ushort)(this.raw[this.startIndex + 0] | (ushort)(this.raw[this.startIndex + 1] << 8));
				}
				set
				{
					this.raw[this.startIndex + 0] = (byte)(value & 0xFF);
					this.raw[this.startIndex + 1] = (byte)((value >> 8) & 0xFF);
				}
			}

			/// <summary>
			/// Product Code, manufacturer specific.
			/// </summary>
			public ushort ProductCode
			{
				get { return (ushort)(this.raw[this.startIndex + 2] | (ushort)(this.raw[this.startIndex + 3] << 8)); }
				set
				{
					this.raw[this.startIndex + 2] = (byte)(value & 0xFF);
					this.raw[this.startIndex + 3] = (byte)((value >> 8) & 0xFF);
				}
			}

			/// <summary>
			/// Serial Number; may be optionally zero.  
			/// </summary>
			public int SerialNumber
			{
				get
				{
					// Stored little-endian over 4 bytes. A top byte of 0x80 or more gives a
					// negative int.
					int value = 0;
					value |= this.raw[this.startIndex + 4];
					value |= this.raw[this.startIndex + 5] << 8;
					value |= this.raw[this.startIndex + 6] << 16;
					value |= this.raw[this.startIndex + 7] << 24;
					return value;
				}
				set
				{
					this.raw[this.startIndex + 4] = (byte)(value & 0xFF);
					this.raw[this.startIndex + 5] = (byte)((value >> 8) & 0xFF);
					this.raw[this.startIndex + 6] = (byte)((value >> 16) & 0xFF);
					this.raw[this.startIndex + 7] = (byte)((value >> 24) & 0xFF);
				}
			}

			/// <summary>
			/// Date offset from 1990, specified in weeks
			/// </summary>
			public DateTime Manufactured
			{
				get
				{
					// Byte 8 is a week count and byte 9 a year offset from 1990. Week 10 of offset
					// 30 reads as 1 Jan 2020 plus 70 days.
					int weeks = this.raw[this.startIndex + 8];
					int year = 1990 + this.raw[this.startIndex + 9];
					DateTime date = new DateTime(year, 1, 1);
					return date.AddDays(7 * weeks);
				}
				set
				{
					// Days since 1 January divided by 7 gives the week. 1 Jan gives 0 and 31 Dec
					// gives 52. Years before 1990 or after 2245 wrap in the byte cast.
					TimeSpan remainder = value.Subtract(new DateTime(value.Year, 1, 1));
					// week of the year 0 - 51
					this.raw[this.startIndex + 8] = (byte)(remainder.Days / 7);
					// the year offset of 1990
					this.raw[this.startIndex + 9] = (byte)(value.Year - 1990);
				}
			}

			#region Data
			private readonly int startIndex;
			private readonly byte[] raw;
			#endregion
		}

		/// <summary>
		/// Class contains serializable methods and structures for encoding the EDID
		/// display parameters
		/// </summary>
		[Serializable]
		public class EdidDisplayParameters
		{
			#region Constructors
			/// <summary>
			/// Default constructor
			/// </summary>
			public EdidDisplayParameters()
				: base()
			{
			}

			/// <summary>
			/// Constructs with a specified memory buffer and read index
			/// </summary>
			/// <param name="buffer">Memory source to read/write from</param>
			/// <param name="startReadIndex">Read start index for the specified buffer</param>
			public EdidDisplayParameters(ref byte[] buffer, int startReadIndex)
			{
				this.raw = buffer;
				this.startIndex = startReadIndex;
			}
			#endregion
			/// <summary>
			/// Is signal digital, as compared to analog.  Applies to EDID Version 1.3, or prior
			/// </summary>
			public bool Digital
			{
				// Bit 7 of byte 0. The remaining bits of that byte are read below as analog
				// video-input flags.
				get { return (raw[startIndex] & 0x80) > 0; }
				set
				{
					if (value)
						raw[startIndex] |= 0x80;
					else
						raw[startIndex] &= 0x7F;
				}
			}

			/// <summary>
			/// Specifies the maximum allowed horizontal size that may be applied to the 
			/// monitor  in centimeters
			/// </summary>
			/// <remarks>This property does not apply to panels smaller than 10 cm, use
			/// the sister property VideoInputMaxVerticalSizeInCM to indicate size in this case</remarks>
			public int MaxHorizontalSizeInCM
			{
				get { return this.raw[startIndex + 1]; }
				set { this.raw[startIndex + 1] = (byte)value; }
			}

			/// <summary>
			/// Specifies the maximum allowed vertical size that may be applied to the 
			/// monitor  in centimeters
			/// </summary>
			/// <remarks>If this value and VideoInputMaxHorizontal specified in cm are both
			/// specified, the smaller value takes precedence when indicating the maximum size</remarks>
			public int MaxVerticalSizeInCM
			{
				get { return this.raw[startIndex + 2]; }
				set { this.raw[startIndex + 2] = (byte)value; }
			}

			/// <summary>
			/// Specifies the signal level standard to use
			/// </summary>
			public EdidSignalLevelStandard SignalLevel
			{
				get
				{
					bool bit1 = (raw[startIndex] & 0x40) > 0;
					bool bit2 = (raw[startIndex] & 0x20) > 0;
					if (!bit1 && !bit2)
						return EdidSignalLevelStandard.Signal700_300;
					else if (!bit1 && bit2)
						return EdidSignalLevelStandard.Signal714_286;
					else if (bit1 && !bit2)
						return EdidSignalLevelStandard.Signal1_400;
					else
						return EdidSignalLevelStandard.Signal700_000;
				}
				set
				{
					bool bit1, bit2;
					switch (value)
					{
						case EdidSignalLevelStandard.Signal700_300: bit1 = false; bit2 = false; break;
						case EdidSignalLevelStandard.Signal714_286: bit1 = false; bit2 = true; break;
						case EdidSignalLevelStandard.Signal1_400: bit1 = true; bit2 = false; break;
						default: bit1 = true; bit2 = true; break;
					}

					// Each bit is set or cleared individually, so the other flags in byte 0
					// survive.
					if (bit1)
						raw[startIndex] |= 0x40;
					else
						raw[startIndex] &= 0xBF;
					if (bit2)
						raw[startIndex] |= 0x20;
					else
						raw[startIndex] &= 0xDF;
				}
			}

			public bool ExpectsBlankToBlackOrPedestal
			{
				get { return (raw[startIndex] & 0x10) > 0; }
				set
				{
					if (value)
						raw[startIndex] |= 0x10;
					else
						raw[startIndex] &= 0xEF;
				}
			}

			public bool SupportsSeperateSyncs
			{
				get { return (raw[startIndex] & 0x08) > 0; }
				set
				{
					if (value)
						raw[startIndex] |= 0x08;
					else
						raw[startIndex] &= 0xF7;
				}
			}

			public bool SupportsCompositeSync
			{
				get { return (raw[startIndex] & 0x04) > 0; }
				set
				{
					if (value)
						raw[startIndex] |= 0x04;
					else
						raw[startIndex] &= 0xFB;
				}
			}

			public bool SupportsSOG
			{
				get { return (raw[startIndex] & 0x02) > 0; }
				set
				{
					if (value)
						raw[startIndex] |= 0x02;
					else
						raw[startIndex] &= 0xFD;
				}
			}

			public bool SerrationRequired
			{
				get { return (raw[startIndex] & 0x01) > 0; }
				set
				{
					if (value)
						raw[startIndex] |= 0x01;
					else
						raw[startIndex] &= 0xFE;
				}
			}

			public float Gamma
			{
				get
				{
					byte gamma = this.raw[this.startIndex + 3];
					// 0xFF is a sentinel that maps to -1.
					if (gamma == 0xFF)
						return -1f;
					// Stored as (gamma * 100) - 100. A byte of 120 gives (120 + 100) / 100 = 2.2.
					return (gamma + 100f) / 100f;
				}
				set
				{
					// Passing exactly -1 writes the 0xFF sentinel.
					if (value == -1f)
						this.raw[this.startIndex + 3] = 0xFF;
					else
						this.raw[this.startIndex + 3] = (byte)((value * 100f) - 100f);
				}
			}

			public bool SupportsStandby
			{
				get { return (raw[startIndex + 4] & 0x80) > 0; }
				set
				{
					if (value)
						raw[startIndex + 4] |= 0x80;
					else
						raw[startIndex + 4] &= 0x7F;
				}
			}

			public bool SupportsSuspend
			{
				get { return (raw[startIndex + 4] & 0x40) > 0; }
				set
				{
					if (value)
						raw[startIndex + 4] |= 0x40;
					else
						raw[startIndex + 4] &= 0xBF;
				}
			}

			public bool SupportsActiveOff
			{
				get { return (raw[startIndex + 4] & 0x20) > 0; }
				set
				{
					if (value)
						raw[startIndex + 4] |= 0x20;
					else
						raw[startIndex + 4] &= 0xDF;
				}
			}

			public EdidDisplayType DisplayType
			{
				get
				{
					bool bit1 = (raw[startIndex + 4] & 0x10) > 0;
					bool bit2 = (raw[startIndex + 4] & 0x08) > 0;
					if (!bit1 && !bit2)
						return EdidDisplayType.Monochrome;
					if (!bit1 && bit2)
						return EdidDisplayType.Color_RGB;
					if (bit1 && !bit2)
						return EdidDisplayType.Color_NonRGB;
					// Pattern 11 in bits 4 and 3 reads as Undefined, and any unlisted enum value
					// writes 11.
					return EdidDisplayType.Undefined;
				}
				set
				{
					bool bit1, bit2;

					switch (value)
					{
						case EdidDisplayType.Monochrome: bit1 = false; bit2 = false; break;
						case EdidDisplayType.Color_RGB: bit1 = false; bit2 = true; break;
						case EdidDisplayType.Color_NonRGB: bit1 = true; bit2 = false; break;
						default: bit1 = true; bit2 = true; break;
					}
					if (bit1)
						this.raw[this.startIndex + 4] |= 0x10;
					else
						this.raw[this.startIndex + 4] &= 0xEF;

					if (bit2)
						this.raw[this.startIndex + 4] |= 0x08;
					else
						this.raw[this.startIndex + 4] &= 0xF7;
				}
			}

			public bool UsesRGBColorSpace
			{
				get { return (raw[startIndex + 4] & 0x04) > 0; }
				set
				{
					if (value)
						raw[startIndex + 4] |= 0x04;
					else
						raw[startIndex + 4] &= 0xFB;
				}
			}

			public bool PreferredTimingSpecified
			{
				get { return (raw[startIndex + 4] & 0x02) > 0; }
				set
				{
					if (value)
						raw[startIndex + 4] |= 0x02;
					else
						raw[startIndex + 4] &= 0xFD;
				}
			}

			public bool DefaultGTFSupported
			{
				get { return (raw[startIndex + 4] & 0x01) > 0; }
				set
				{
					if (value)
						raw[startIndex + 4] |= 0x01;
					else
						raw[startIndex + 4] &= 0xFE;
				}
			}
			#region Data
			private readonly byte[] raw;
			/// <summary>
			/// Starting read index for this structure
			/// </summary>
			public int startIndex; 
			#endregion
		}

		/// <summary>
		/// Class contains serializable methods and structures for encoding the EDID
		/// color characteristics
		/// </summary>
		[Serializable]
		public class EdidColorCharacteristics
		{
			#region Data
			private readonly byte[] raw;
			private readonly int startIndex;
			#endregion

			public EdidColorCharacteristics()
				: base()
			{
			}

			public EdidColorCharacteristics(ref byte[] buffer, int startReadIndex)
			{
				raw = buffer;
				startIndex = startReadIndex;
			}

			/// <summary>
			/// The CIE x-axis coordinate of the display red point
			/// </summary>
			public float ChromaRedX
			{
				// The two low bits come from byte 0 bits 7 and 6, and the eight high bits come
				// from byte 2.
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 2] << 2) | ((raw[startIndex] & 0xC0) >> 6))); }
				set { convert(value, 6, ref raw[startIndex], ref raw[startIndex + 2]); }
			}

			/// <summary>
			/// The CIE y-axis coordinate of the display red point
			/// </summary>
			public float ChromaRedY
			{
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 3] << 2) | ((raw[startIndex] & 0x30) >> 4)));}
				set { convert(value, 4, ref raw[startIndex], ref raw[startIndex + 3]); }
			}

			/// <summary>
			/// The CIE x-axis coordinate of the display green point
			/// </summary>
			public float ChromaGreenX
			{
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 4]<<2)|((raw[startIndex ]& 0x0C)>>2))); }
				set { this.convert(value, 2, ref this.raw[this.startIndex + 0], ref this.raw[this.startIndex + 4]); }
			}

			/// <summary>
			/// The CIE y-axis coordinate of the display green point
			/// </summary>
			public float ChromaGreenY
			{
				// Green y uses bits 1 and 0 of byte 0, so no shift is needed.
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 5]<<2)|(raw[startIndex]&0x03))); }
				set { this.convert(value, 0, ref this.raw[this.startIndex + 0], ref this.raw[this.startIndex + 5]); }
			}


			/// <summary>
			/// The CIE x-axis coordinate of the display blue point
			/// </summary>
			public float ChromaBlueX
			{
				// Blue and white take their low bits from byte 1, in the same 7:6, 5:4, 3:2, 1:0
				// order as red and green use in byte 0.
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 6] << 2) | ((raw[startIndex + 1] & 0xC0) >> 6))); }
				set { convert(value, 6, ref raw[startIndex + 1], ref raw[startIndex + 6]); }
			}

			/// <summary>
			/// The CIE y-axis coordinate of the display blue point
			/// </summary>
			public float ChromaBlueY
			{
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 7] << 2) | ((raw[startIndex + 1] & 0x30) >> 4))); }
				set { convert(value, 4, ref raw[startIndex + 1], ref raw[startIndex + 7]); }
			}

			/// <summary>
			/// The CIE x-axis coordinate of the display white point
			/// </summary>
			public float ChromaWhiteX
			{
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 8] << 2) | ((raw[startIndex + 1] & 0x0C) >> 2))); }
				set { convert(value, 2, ref raw[startIndex + 1], ref raw[startIndex + 8]); }
			}

			/// <summary>
			/// The CIE y-axis coordinate of the display white point
			/// </summary>
			public float ChromaWhiteY
			{
				get { return EdidColorCharacteristics.Convert((ushort)((raw[startIndex + 9] << 2) | (raw[startIndex + 1] & 0x03))); }
				set { convert(value, 0, ref raw[startIndex + 1], ref raw[startIndex + 9]); }
			}

			/// <summary>
			/// Converts the float specified to the packed 10 bit chromaticity format 
			/// used by EDID, and inserts the value directly into the bytes specified, where
			/// the packed data is, starting at the low bits defined by [(byte 1)](7:6)
			/// </summary>
			/// <param name="value"></param>
			/// <param name="lowByteShiftLeft"></param>
			/// <param name="lowByte"></param>
			/// <param name="highByte"></param>
			protected void convert(float value, int lowByteShiftLeft, ref byte lowByte, ref byte highByte)
			{
				ushort intermediate = Convert(value);

				// The high byte gets bits 2 to 9 of the packed value.
				highByte = (byte)(intermediate >> 2);

				byte lowByteMask = (byte)(3 << lowByteShiftLeft);
				// Only the two-bit slot is cleared, because the other three slots of the shared
				// low byte belong to other coordinates.
				lowByte = (byte)(lowByte & (byte)~lowByteMask);
				lowByte = (byte)(lowByte | (byte)((intermediate << lowByteShiftLeft) & lowByteMask));
			}

			/// <summary>
			/// Converts a packed 10-bit chromaticity value as used by EDID into a floating point value
			/// </summary>
			/// <param name="value">The 10 significant bit value to convert</param>
			/// <returns>The converted value</returns>
			public static float Convert(ushort value)
			{
				float result = 0;
				for (int i = 0; i < 10; i++)
				{
					// Bit i adds 2^(i-10), so 0x200 gives 0.5, 0x100 gives 0.25 and 0x001 gives
					// 2^-10. Bits above 9 are ignored.
					if ((value & (1 << i)) > 0)
						result += (float)Math.Pow(2, i - 10);
				}
				return result;
			}

			/// <summary>
			/// Converts a floating point value in the range of 0.0 - 1.0 to a packed
			/// 10-bit value as used by EDID
			/// </summary>
			/// <param name="value">The value to convert, in the allowed 0-1 range</param>
			/// <returns>The packed 10-bit result</returns>
			public static ushort Convert(float value)
			{
				ushort result = 0;

				for (int i = 0; i < 10; i++)
				{
					// The whole part is removed and the fraction doubled on each pass. Each
					// doubling that reaches 1 sets the next lower bit, starting at bit 9.
					float intermediate = value;
					int integer = (int)intermediate;
					value -= integer;
					value = value * 2;
					if (value >= 1F)
						result |= (ushort)(1 << (9 - i));
				}
				return result;
			}
		}

		/// <summary>
		/// Class holds the established timings supported by the display
		/// </summary>
		[Serializable]
		public class EdidEstablishedTimings
		{
			#region Data
			private readonly byte[] raw;
			private readonly int startIndex; 
			#endregion

			public EdidEstablishedTimings()
				: base()
			{
			}

			public EdidEstablishedTimings(byte[] buffer, int startReadIndex)
			{
				raw = buffer;
				startIndex = startReadIndex;
			}
			/// <summary>
			/// Is 720x400 @ 70Hz supported, note that the EDID actually 
			/// supports two modes of this resolution, this bit controls which one
			/// </summary>
			public bool Supports720x400_70Hz
			{
				get { return (this.raw[this.startIndex] & 0x80) > 0; }
				// setBits clears the mask and then sets it again only if requested, so the other
				// flags in the byte are kept.
				set { this.setBits(ref this.raw[this.startIndex], 0x80, value); }
			}

			/// <summary>
			/// Is 720x400 @ 88Hz supported, note that the EDID actually 
			/// supports two modes of this resolution, this bit controls which one
			/// </summary>
			public bool Supports720x400_88Hz
			{
				get { return (this.raw[this.startIndex] & 0x40) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x40, value); }
			}

			/// <summary>
			/// Is 640x480 @ 60Hz supported
			/// </summary>
			public bool Supports640x480_60Hz
			{
				get { return (this.raw[this.startIndex] & 0x20) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x20, value); }
			}

			/// <summary>
			/// Is 640x480 @ 67Hz supported
			/// </summary>
			public bool Supports640x480_67Hz
			{
				get { return (this.raw[this.startIndex] & 0x10) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x10, value); }
			}

			/// <summary>
			/// Is 640x480 @ 72Hz supported
			/// </summary>
			public bool Supports640x480_72Hz
			{
				get { return (this.raw[this.startIndex] & 0x08) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x08, value); }
			}

			/// <summary>
			/// Is 640x480 @ 75Hz supported
			/// </summary>
			public bool Supports640x480_75Hz
			{
				get { return (this.raw[this.startIndex] & 0x04) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x04, value); }
			}

			/// <summary>
			/// Is 800x600 @ 56Hz supported
			/// </summary>
			public bool Supports800x600_56Hz
			{
				get { return (this.raw[this.startIndex] & 0x02) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x02, value); }
			}

			/// <summary>
			/// Is 800x600 @ 60Hz supported
			/// </summary>
			public bool Supports800x600_60Hz
			{
				get { return (this.raw[this.startIndex] & 0x01) > 0; }
				set { this.setBits(ref this.raw[this.startIndex], 0x01, value); }
			}

			/// <summary>
			/// Is 800x600 @ 72Hz supported
			/// </summary>
			public bool Supports800x600_72Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x80) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x80, value); }
			}

			/// <summary>
			/// Is 800x600 @ 75Hz supported
			/// </summary>
			public bool Supports800x600_75Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x40) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x40, value); }
			}

			/// <summary>
			/// Is 832x624 @ 75Hz supported
			/// </summary>
			public bool Supports832x624_75Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x20) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x20, value); }
			}

			/// <summary>
			/// Is 1024x768i @ 87Hz supported
			/// </summary>
			public bool Supports1024x768i_87Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x10) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x10, value); }
			}

			/// <summary>
			/// Is 1024x768 @ 60Hz supported
			/// </summary>
			public bool Supports1024x768_60Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x08) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x08, value); }
			}

			/// <summary>
			/// Is 1024x768 @ 70Hz supported
			/// </summary>
			public bool Supports1024x768_70Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x04) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x04, value); }
			}

			/// <summary>
			/// Is 1024x768 @ 75Hz supported
			/// </summary>
			public bool Supports1024x768_75Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x02) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x02, value); }
			}

			/// <summary>
			/// Is 1280x1024 @ 75Hz supported
			/// </summary>
			public bool Supports1280x1024_75Hz
			{
				get { return (this.raw[this.startIndex + 1] & 0x01) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 1], 0x01, value); }
			}

			/// <summary>
			/// Is 1152x870 @ 75Hz supported
			/// </summary>
			public bool Supports1152x870_75Hz
			{
				get { return (this.raw[this.startIndex + 2] & 0x80) > 0; }
				set { this.setBits(ref this.raw[this.startIndex + 2], 0x80, value); }
			}

			protected void setBits(ref byte value, byte bitMask, bool set)
			{
				// ~bitMask is an int. The byte cast keeps the other seven bits.
				value = (byte)(value & ~bitMask);
				if (set)
					value = (byte)(value | bitMask);
			}
		}

		/// <summary>
		/// Structure holds monitor provided timings, which may be up to eight acceptable modes
		/// </summary>
		[Serializable]
		public class EdidStandardTimings
		{
			public EdidStandardTimings()
				: base()
			{
			}

			public EdidStandardTimings(byte[] buffer, int startReadIndex)
			{
				// The eight 2-byte entries are laid out back to back, 16 bytes from the start
				// index.
				this.StandardTiming1 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 0);
				this.StandardTiming2 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 2);
				this.StandardTiming3 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 4);
				this.StandardTiming4 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 6);
				this.StandardTiming5 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 8);
				this.StandardTiming6 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 10);
				this.StandardTiming7 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 12);
				this.StandardTiming8 = new EdidStandardTimingDescription(ref buffer, startReadIndex + 14);
			}
			/// <summary>
			/// 1st standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming1;

			/// <summary>
			/// 2nd standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming2;

			/// <summary>
			/// 3rd standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming3;

			/// <summary>
			/// 4th standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming4;

			/// <summary>
			/// 5th standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming5;

			/// <summary>
			/// 6th standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming6;

			/// <summary>
			/// 7th standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming7;

			/// <summary>
			/// 8th standard timing
			/// </summary>
			public EdidStandardTimingDescription StandardTiming8;
		}

		[Serializable]
		public class EdidStandardTimingDescription
		{
			#region Data
			private readonly byte[] raw;
			private readonly int startIndex;
			#endregion
			#region Constructors
			public EdidStandardTimingDescription()
				: base()
			{
			}
			public EdidStandardTimingDescription(ref byte[] buffer, int startReadIndex)
			{
				raw = buffer;
				startIndex = startReadIndex;
			}
			#endregion
			#region Properties
			public int HActive
			{
				// Stored as (HActive / 8) - 31. 1920 is stored as 209, and a byte of 209 reads
				// (209 + 31) * 8 = 1920.
				get { return (raw[startIndex + 0] + 31) * 8; }
				// Widths that are not multiples of 8 round down. Widths under 256 or over 2288
				// wrap in the byte cast.
				set { raw[startIndex + 0] = (byte)((value / 8) - 31); }
			}

			public EdidAspectRatio AspectRatio
			{
				get
				{
					bool bit1 = (raw[startIndex + 1] & 0x80) > 0;
					bool bit2 = (raw[startIndex + 1] & 0x40) > 0;
					if (!bit1 && !bit2)
						return EdidAspectRatio.AR_16x10;

					if (!bit1 && bit2)
						return EdidAspectRatio.AR_4x3;

					if (bit1 && !bit2)
						return EdidAspectRatio.AR_5x4;

					return EdidAspectRatio.AR_16x9;
				}

				set
				{
					bool bit1, bit2;
					switch (value)
					{
						case EdidAspectRatio.AR_16x10: bit1 = false; bit2 = false; break;
						case EdidAspectRatio.AR_4x3: bit1 = false; bit2 = true; break;
						case EdidAspectRatio.AR_5x4: bit1 = true; bit2 = false; break;
						default: bit1 = true; bit2 = true; break;
					}

					// 0x3F keeps the refresh bits while the two aspect bits are rewritten.
					raw[startIndex + 1] &= 0x3F;
					if (bit1)
						raw[startIndex + 1] |= 0x80;

					if (bit2)
						raw[startIndex + 1] |= 0x40;
				}
			}

			public int RefreshRate
			{
				// Stored as refresh minus 60 in 6 bits, so 75 Hz is stored as 15 and the range is
				// 60 to 123.
				get { return (raw[startIndex + 1] & 0x3F) + 60; }
				set
				{
					// Values outside 60 to 123 are masked to 6 bits and do not reach the aspect
					// bits.
					raw[startIndex + 1] &= 0xC0;
					raw[startIndex + 1] |= (byte)((value - 60) & 0x3F);
				}
			} 
			#endregion
		}
		#endregion

		#region Serialized Binary Format
		/// <summary>
		/// Copies an Edid data source to this object
		/// </summary>
		/// <param name="buffer">The source data</param>
		public void FromByteArray(byte[] buffer)
		{
			// Unlike Load, this does not validate the data or fix the checksum.
			copyToRaw(buffer);
		}

		/// <summary>
		/// Gets a byte array of Edid data, updating the checksum
		/// before returning a copy of the array
		/// </summary>
		/// <returns>Byte array of Edid data, updating the checksum
		/// before returning a copy of the array</returns>
		public byte[] ToByteArray()
		{
			// The checksum is refreshed in the live store as well, not only in the returned copy.
			this.UpdateChecksum();
			// Callers always get 256 bytes, so edits to the copy do not reach this object.
			byte[] copiedData = new byte[extendedEdidLength];
			int sizeOfCopy = Math.Min(raw.Length, extendedEdidLength);
			Array.Copy(raw, 0, copiedData, 0, sizeOfCopy);
			return copiedData;
		}
		#endregion
		#region Utility
		/// <summary>
		/// Validates an edid block of data, ensuring 
		/// 1.) at least 128 bytes are provided
		/// 2.) contains 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 at byte locations
		///     0, 1, 2, 3, 4, 5, 6, 7 respectively
		/// 3.) has a correct checksum value
		/// </summary>
		/// <param name="buffer">Buffer to evaluate</param>
		/// <returns>True if the Edid block is a valid Edid block</returns>
		protected bool isValidEdidData(byte[] buffer)
		{
			// A null buffer or one shorter than 128 bytes fails before the header is indexed.
			if (buffer == null || buffer.Length < edidLength)
				return false;

			// The fixed 8-byte header must be present at bytes 0 to 7.
			byte[] expected = new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };
			for (int i = 0, count = expected.Length; i < count; i++)
			{
				if (buffer[i] != expected[i])
					return false;
			}

			byte checksum = generateChecksum(buffer);
			// Byte 127 holds the stored checksum.
			byte tail = buffer[127];
			if (checksum != tail)
				return false;
			return true;
		}

		/// <summary>
		/// Updates the data byte with the checksum value according to ensuring the
		/// sum of all bytes mod 256 equals zero
		/// </summary>
		public void UpdateChecksum()
		{
			// Only byte 127 is written. The extension block, if any, is not rechecksummed.
			this.raw[127] = this.generateChecksum(this.raw);
		}

		/// <summary>
		/// Generates the checksum value for the provided block
		/// </summary>
		/// <param name="buffer">The block to use to generate the checksum</param>
		/// <returns>The checksum value</returns>
		protected byte generateChecksum(byte[] buffer)
		{
			if (buffer == null || buffer.Length < edidLength)
				throw new ArgumentException("Buffer either null to too small to generate a checksum");

			byte value = 0;
			// Bytes 0 to 126 are summed with byte wraparound. 0x7F = 127, which excludes the
			// checksum byte itself.
			for (int i = 0, count = 0x7F; i < count; i++)
			{
				value += buffer[i];
			}
			// This makes the sum of all 128 bytes 0 mod 256. A partial sum of 0x35 gives 256 -
			// 0x35 = 0xCB, and a sum of 0 gives 256, which the byte cast turns into 0.
			return (byte)(extendedEdidLength - value);
		}
		#endregion
		#region Load/Save
		/// <summary>
		/// Loads a byte buffer with Edid data for this object, having the option
		/// of loading as a file format that is not a binary stream.
		/// </summary>
		/// <param name="fileName">The Edid file to load from</param>
		/// <returns>True if succesful, false otherwise</returns>
		public bool Load(string fileName)
		{
			try
			{
				if (!File.Exists(fileName))
				{
					TraceQueue.TraceOld("Specified Edid file not found, unable to load.", TracingLevel.Error, this);
					return false;
				}

				// A .dat extension in any case selects the text hex-dump format. Every other
				// extension is read as raw binary.
				if (string.Compare(Path.GetExtension(fileName), ".dat", true) == 0)
					return this.Load(fileName, EdidFileFormat.PhoenixEditor);
				return this.Load(fileName, EdidFileFormat.Binary);
			}
			catch (Exception e)
			{
				TraceQueue.TraceOld("Exception loading Edid data from file: " + e.Message, TracingLevel.Major, this);
				return false;
			}
		}
		/// <summary>
		/// Loads a byte buffer with Edid data for this object, having the option
		/// of loading as a file format that is not a binary stream.
		/// </summary>
		/// <param name="fileName">The Edid file to load from</param>
		/// <param name="format">The format to read from</param>
		/// <returns>True if succesful, false otherwise</returns>
		public bool Load(string fileName, EdidFileFormat format)
		{
			if (!File.Exists(fileName))
			{
				TraceQueue.TraceOld("Specified Edid file not found, unable to load.", TracingLevel.Error, this);
				return false;
			}

			try
			{
				// The whole file is read into memory. Even when parsing fails, the store may
				// already have been overwritten.
				byte[] edidBytes = File.ReadAllBytes(fileName);
				return this.Load(edidBytes, format);
			}
			catch (Exception e)
			{
				TraceQueue.TraceOld("Exception loading Edid data from file: " + e.Message, TracingLevel.Major, this);
				return false;
			}
		}

		/// <summary>
		/// Loads a buffer of a given format to this object
		/// </summary>
		/// <param name="edidBytes">The byte buffer to read from</param>
		/// <param name="format">The format in which the buffer is provided</param>
		/// <returns>True if succesful, false otherwise</returns>
		public bool Load(byte[] edidBytes, EdidFileFormat format)
		{
			// An empty buffer returns false before the store is touched.
			if (edidBytes == null || edidBytes.Length == 0)
				return false;
			try
			{
				switch (format)
				{
					case EdidFileFormat.Binary: // requires binary accurate offsets
						{
							// The data is copied before validation. Invalid data therefore still
							// replaces the current contents, while the result reports whether it
							// passed.
							copyToRaw(edidBytes);
							return IsValidEdidData;
						}
					case EdidFileFormat.PhoenixEditor: // requires offsets padded per the Phoenix Edid file
						{
							// contains non-relevant offsets
							int readOffset = 0;

							byte[] loadedData = new byte[extendedEdidLength];

							using (MemoryStream ms = new MemoryStream(edidBytes))
							{
								// ignore first three lines of the file format
								// EDID BYTES:
								// 0x    00 01 02 03 04 05 06 07 08 09 0X 0X 0C 0D 0E 0F
								// --------------------------------------------------
								for (int i = 0; i < 3; i++)
									this.readLine(edidBytes, ref readOffset);

								// read an generate the padded EDID Data
								string line;
								// Reading stops at the first empty line or at the end of the
								// buffer. More than 16 lines overruns the 256-byte array, which
								// throws and is reported as false.
								for (int count = 0; !string.IsNullOrEmpty(line = this.readLine(edidBytes, ref readOffset)); )
								{
									// 10 | 00 01 02 03 04 05 06 07 08 09 0X 0X 0C 0D 0E 0F
									string[] values = line.Split(' ');
									// A data line must split into 18 tokens: the row label, "|",
									// and 16 hex bytes. Doubled spaces or a short final row fail
									// the whole load.
									if (values.Length != 18)
										return false;

									for (int i = 0; i < 16; i++)
										loadedData[count++] = byte.Parse(values[2 + i], System.Globalization.NumberStyles.HexNumber);
								}
							}
							// Parsing into a separate array first means a parse failure returns
							// before the store is touched.
							copyToRaw(loadedData);
							return IsValidEdidData;
						}
					default: // unsupported format
						return false;
				}
			}
			catch (Exception e)
			{
				TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred while loading EDID bytes: {1}", e.GetType().Name, e.Message);
				return false;
			}
		}
		/// <summary>
		/// Reads a line up until a line feed character in the specified buffer
		/// </summary>
		/// <param name="buffer">The buffer to read from</param>
		/// <param name="startIndex">Read offset of buffer, updated with the end of the read line</param>
		/// <returns>The read line, or string.Empty if the buffer is out of bytes</returns>
		private string readLine(byte[] buffer, ref int startIndex)
		{
			StringBuilder Builder = new StringBuilder();

			while (startIndex < buffer.Length)
			{
				// Bytes map directly to chars, so the text is taken as single-byte. A line ends at
				// CR, and LF is dropped so the LF after a CR does not start an empty line.
				char c = (char)buffer[startIndex++];
				if (c == '\r')
					break;
				else if (c != '\n')
					Builder.Append(c);
			}
			return Builder.ToString();
		}

		/// <summary>
		/// Saves this structure's data to a file
		/// </summary>
		/// <param name="fileName">The file to save to</param>
		/// <returns>True if successful, false otherwise</returns>
		public bool Save(string fileName)
		{
			try
			{
				if (string.IsNullOrEmpty(fileName))
					return false;

				// A .dat extension in any case selects the hex-dump format, matching Load.
				if (string.Compare(Path.GetExtension(fileName), ".dat", true) == 0)
					return this.Save(fileName, EdidFileFormat.PhoenixEditor);
				return this.Save(fileName, EdidFileFormat.Binary);
			}
			catch (Exception e)
			{
				TraceQueue.TraceOld("Exception saving Edid data to fle: " + e.Message, TracingLevel.Major, this);
				return false;
			}
		}
		/// <summary>
		/// Saves this structure's data to a file specified and format specified
		/// </summary>
		/// <param name="fileName">The file to save to</param>
		/// <param name="format">The format to write to</param>
		/// <returns>True if successful, false otherwise</returns>
		public bool Save(string fileName, EdidFileFormat format)
		{
			// The existing file is deleted before the new data is produced, so a failed save
			// leaves no file. A delete failure here is not caught.
			if (File.Exists(fileName))
				File.Delete(fileName);

			try
			{
				byte[] bytes = this.Save(format);
				if (bytes == null || bytes.Length == 0)
					return false;

				File.WriteAllBytes(fileName, bytes);
				return true;
			}
			catch (Exception ioe)
			{
				TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred while saving EDID: {1}", ioe.GetType().Name, ioe.Message);
				return false;
			}
		}

		/// <summary>
		/// Saves this structure to a byte buffer of the specified format
		/// </summary>
		/// <param name="format">The format to save to</param>
		/// <returns>An array of bytes representing this structure</returns>
		public byte[] Save(EdidFileFormat format)
		{
			try
			{
				if (this.raw == null || this.raw.Length == 0)
				{
					TraceQueue.TraceOld("Raw data bytes not in a valid format", TracingLevel.Major, this);
					return null;
				}

				switch (format)
				{
					case EdidFileFormat.Binary:
						return this.ToByteArray();
					case EdidFileFormat.PhoenixEditor:
						{
							// ToByteArray always gives 256 bytes, so 16 rows are written.
							byte[] bytesToWrite = this.ToByteArray();
							using (MemoryStream memory = new MemoryStream())
							{
								Write(memory, "EDID BYTES:\r\n");
								Write(memory, "0x   00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F\r\n");
								// No line break ends the rule. Each row below starts with its own
								// CR LF, which also keeps the file free of a trailing newline.
								Write(memory, "    ------------------------------------------------");

								int lines = bytesToWrite.Length / 16;
								if (bytesToWrite.Length % 16 > 0)
									++lines;

								int writeCounter = 0;
								for (int i = 0; i < lines; i++)
								{
									for (int j = 0; j < 16; j++)
									{
										if (writeCounter >= bytesToWrite.Length)
											break;

										if (j == 0)
											Write(memory, "\r\n{0:D2} |", i * 10);

										// Each byte is written as a space and two uppercase hex
										// digits, which gives the 18 space-separated tokens Load
										// expects.
										Write(memory, " {0:X2}", bytesToWrite[writeCounter++]);
									}
								}
								return memory.ToArray();
							}
						}
					default:
						return null;
				}
			}
			catch (Exception e)
			{
				TraceQueue.TraceOld("Exception saving EDID data to byte stream: " + e.Message, TracingLevel.Major, this);
				return null;
			}
		}

		/// <summary>
		/// Writes to a stream the specified format with optional format arguments
		/// </summary>
		/// <param name="stream">The stream to write to</param>
		/// <param name="format">The format to use</param>
		/// <param name="args">Any arguments to use in the format</param>
		private void Write(Stream stream, string format, params object[] args)
		{
			if (stream == null || format == null)
				return;

			string text = format;
			// string.Format runs only when arguments are given, so literal braces in plain header
			// text stay as written.
			if (args != null && args.Length > 0)
				text = string.Format(format, args);
			// ASCII encoding matches Load's one-byte-per-char reading.
			byte[] buffer = Encoding.ASCII.GetBytes(text);
			stream.Write(buffer, 0, buffer.Length);
		}
		#endregion

		#endregion

	}
}
