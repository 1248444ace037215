/*
 * Reads the Ubi status packet's 16-bit registers as typed values: the detected timing and sync of
 * the two inputs, EDID and connection state of inputs and outputs, transfer and packet-received
 * flags, genlock state, temperatures and build numbers. Bit-flag setters change only their own bit
 * with OR and AND-NOT, so other bits that share the word stay as they were. The VTG, backup and
 * flash flags instead write whole words. Some fields pack two numbers into one word and are split
 * with shifts and masks, and the output connection and version fields are read-only.
 */
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using System;
using ValreTro.Common;

namespace Calrevel.IO.Packets.Ubi
{
	public class UbiStatusPacket : UbiPacket
	{
		/// <summary>
		/// The unchecked cast is needed because ~0x0001 is the int constant -2, which has no ushort
		/// value; unchecked turns it into 0xFFFE, so the AND clears bit 0 alone.
		/// </summary>
		public bool Input1ResolutionChangeFlag { get { return (this[(int)UbiStatusRegisters.Input1ResolutionChangeFlag] & (ushort)0x0001) == (ushort)0x0001; } set { if (value) this[(int)UbiStatusRegisters.Input1ResolutionChangeFlag] |= (ushort)0x0001; else this[(int)UbiStatusRegisters.Input1ResolutionChangeFlag] &= unchecked((ushort)~0x0001); } }
		/// <summary>
		/// Detected counts are raw words widened to int, so they always read 0 to 65535; the
		/// setters keep the low 16 bits.
		/// </summary>
		public int Input1DetectedHActive { get { return this[(int)UbiStatusRegisters.Input1DetectedHActive]; } set { this[(int)UbiStatusRegisters.Input1DetectedHActive] = (ushort)value; } }
		public int Input1DetectedVActive { get { return this[(int)UbiStatusRegisters.Input1DetectedVActive]; } set { this[(int)UbiStatusRegisters.Input1DetectedVActive] = (ushort)value; } }
		public int Input1DetectedHTotal { get { return this[(int)UbiStatusRegisters.Input1DetectedHTotal]; } set { this[(int)UbiStatusRegisters.Input1DetectedHTotal] = (ushort)value; } }
		public int Input1DetectedVTotal { get { return this[(int)UbiStatusRegisters.Input1DetectedVTotal]; } set { this[(int)UbiStatusRegisters.Input1DetectedVTotal] = (ushort)value; } }
		/// <summary>
		/// The register counts whole milliseconds, so a stored 16 reads as a 16 ms span.
		/// </summary>
		public TimeSpan Input1DetectedVPeriod { get { return TimeSpan.FromMilliseconds(this[(int)UbiStatusRegisters.Input1DetectedVPeriod]); } set { this[(int)UbiStatusRegisters.Input1DetectedVPeriod] = (ushort)value.Milliseconds; } }

		public int Input1DetectedHFrontPorch { get { return this[(int)UbiStatusRegisters.Input1DetectedHFrontPorch]; } set { this[(int)UbiStatusRegisters.Input1DetectedHFrontPorch] = (ushort)value; } }
		public int Input1DetectedHSync { get { return this[(int)UbiStatusRegisters.Input1DetectedHSync]; } set { this[(int)UbiStatusRegisters.Input1DetectedHSync] = (ushort)value; } }
		public int Input1DetectedHBackPorch { get { return this[(int)UbiStatusRegisters.Input1DetectedHBackPorch]; } set { this[(int)UbiStatusRegisters.Input1DetectedHBackPorch] = (ushort)value; } }
		public int Input1DetectedVFrontPorch { get { return this[(int)UbiStatusRegisters.Input1DetectedVFrontPorch]; } set { this[(int)UbiStatusRegisters.Input1DetectedVFrontPorch] = (ushort)value; } }
		public int Input1DetectedVSync { get { return this[(int)UbiStatusRegisters.Input1DetectedVSync]; } set { this[(int)UbiStatusRegisters.Input1DetectedVSync] = (ushort)value; } }
		public int Input1DetectedVBackPorch { get { return this[(int)UbiStatusRegisters.Input1DetectedVBackPorch]; } set { this[(int)UbiStatusRegisters.Input1DetectedVBackPorch] = (ushort)value; } }
		/// <summary>
		/// H and V polarity share one register, with bit 0 for H and bit 1 for V, and a set bit
		/// meaning Positive. A stored 0x0002 reads H Negative and V Positive.
		/// </summary>
		public SyncPolarity Input1DetectedHSyncPolarity { get { return ((this[(int)UbiStatusRegisters.Input1DetectedSyncPolarity] & (ushort)0x0001) == (ushort)0x0001) ? SyncPolarity.Positive : SyncPolarity.Negative; } set { if (value == SyncPolarity.Positive) this[(int)UbiStatusRegisters.Input1DetectedSyncPolarity] |= (ushort)0x0001; else this[(int)UbiStatusRegisters.Input1DetectedSyncPolarity] &= unchecked((ushort)~0x0001); } }
		public SyncPolarity Input1DetectedVSyncPolarity { get { return ((this[(int)UbiStatusRegisters.Input1DetectedSyncPolarity] & (ushort)0x0002) == (ushort)0x0002) ? SyncPolarity.Positive : SyncPolarity.Negative; } set { if (value == SyncPolarity.Positive) this[(int)UbiStatusRegisters.Input1DetectedSyncPolarity] |= (ushort)0x0002; else this[(int)UbiStatusRegisters.Input1DetectedSyncPolarity] &= unchecked((ushort)~0x0002); } }
		/// <summary>
		/// EDID status is a raw cast, so an unknown code comes back as its number.
		/// </summary>
		public EdidStatus Input1EdidStatus { get { return (EdidStatus)this[(int)UbiStatusRegisters.Input1EdidStatus]; } set { this[(int)UbiStatusRegisters.Input1EdidStatus] = (ushort)value; } }
		/// <summary>
		/// Connection and dual link share one register as bit 0 and bit 1; 0x0003 reads true for
		/// both, and 0x0002 reads dual link without a connection.
		/// </summary>
		public bool Input1IsConnectionDetected { get { return (this[(int)UbiStatusRegisters.Input1ConnectionDetected] & (ushort)0x01) > 0; } set { if (value) this[(int)UbiStatusRegisters.Input1ConnectionDetected] |= (ushort)0x01; else this[(int)UbiStatusRegisters.Input1ConnectionDetected] &= unchecked((ushort)~0x01); } }
		public bool Input1IsDualLinkDetected { get { return (this[(int)UbiStatusRegisters.Input1ConnectionDetected] & (ushort)0x02) > 0; } set { if (value) this[(int)UbiStatusRegisters.Input1ConnectionDetected] |= (ushort)0x02; else this[(int)UbiStatusRegisters.Input1ConnectionDetected] &= unchecked((ushort)~0x02); } }



		/// <summary>
		/// The Input2 group mirrors Input1 over the Input2 registers, with the same bit positions.
		/// </summary>
		public bool Input2ResolutionChangeFlag { get { return (this[(int)UbiStatusRegisters.Input2ResolutionChangeFlag] & (ushort)0x0001) == (ushort)0x0001; } set { if (value) this[(int)UbiStatusRegisters.Input2ResolutionChangeFlag] |= (ushort)0x0001; else this[(int)UbiStatusRegisters.Input2ResolutionChangeFlag] &= unchecked((ushort)~0x0001); } }
		public int Input2DetectedHActive { get { return this[(int)UbiStatusRegisters.Input2DetectedHActive]; } set { this[(int)UbiStatusRegisters.Input2DetectedHActive] = (ushort)value; } }
		public int Input2DetectedVActive { get { return this[(int)UbiStatusRegisters.Input2DetectedVActive]; } set { this[(int)UbiStatusRegisters.Input2DetectedVActive] = (ushort)value; } }
		public int Input2DetectedHTotal { get { return this[(int)UbiStatusRegisters.Input2DetectedHTotal]; } set { this[(int)UbiStatusRegisters.Input2DetectedHTotal] = (ushort)value; } }
		public int Input2DetectedVTotal { get { return this[(int)UbiStatusRegisters.Input2DetectedVTotal]; } set { this[(int)UbiStatusRegisters.Input2DetectedVTotal] = (ushort)value; } }
		public TimeSpan Input2DetectedVPeriod { get { return TimeSpan.FromMilliseconds(this[(int)UbiStatusRegisters.Input2DetectedVPeriod]); } set { this[(int)UbiStatusRegisters.Input2DetectedVPeriod] = (ushort)value.Milliseconds; } }

		public int Input2DetectedHFrontPorch { get { return this[(int)UbiStatusRegisters.Input2DetectedHFrontPorch]; } set { this[(int)UbiStatusRegisters.Input2DetectedHFrontPorch] = (ushort)value; } }
		public int Input2DetectedHSync { get { return this[(int)UbiStatusRegisters.Input2DetectedHSync]; } set { this[(int)UbiStatusRegisters.Input2DetectedHSync] = (ushort)value; } }
		public int Input2DetectedHBackPorch { get { return this[(int)UbiStatusRegisters.Input2DetectedHBackPorch]; } set { this[(int)UbiStatusRegisters.Input2DetectedHBackPorch] = (ushort)value; } }
		public int Input2DetectedVFrontPorch { get { return this[(int)UbiStatusRegisters.Input2DetectedVFrontPorch]; } set { this[(int)UbiStatusRegisters.Input2DetectedVFrontPorch] = (ushort)value; } }
		/// <summary>
		/// Reads and writes the Input2DetectedVSync register.
		/// </summary>
		public int Input2DetectedDetectedVSync { get { return this[(int)UbiStatusRegisters.Input2DetectedVSync]; } set { this[(int)UbiStatusRegisters.Input2DetectedVSync] = (ushort)value; } }
		public int Input2DetectedVBackPorch { get { return this[(int)UbiStatusRegisters.Input2DetectedVBackPorch]; } set { this[(int)UbiStatusRegisters.Input2DetectedVBackPorch] = (ushort)value; } }
		public SyncPolarity Input2DetectedHSyncPolarity { get { return ((this[(int)UbiStatusRegisters.Input2DetectedSyncPolarity] & (ushort)0x0001) == (ushort)0x0001) ? SyncPolarity.Positive : SyncPolarity.Negative; } set { if (value == SyncPolarity.Positive) this[(int)UbiStatusRegisters.Input2DetectedSyncPolarity] |= (ushort)0x0001; else this[(int)UbiStatusRegisters.Input2DetectedSyncPolarity] &= unchecked((ushort)~0x0001); } }
		public SyncPolarity Input2DetectedVSyncPolarity { get { return ((this[(int)UbiStatusRegisters.Input2DetectedSyncPolarity] & (ushort)0x0002) == (ushort)0x0002) ? SyncPolarity.Positive : SyncPolarity.Negative; } set { if (value == SyncPolarity.Positive) this[(int)UbiStatusRegisters.Input2DetectedSyncPolarity] |= (ushort)0x0002; else this[(int)UbiStatusRegisters.Input2DetectedSyncPolarity] &= unchecked((ushort)~0x0002); } }
		public EdidStatus Input2EdidStatus { get { return (EdidStatus)this[(int)UbiStatusRegisters.Input2EdidStatus]; } set { this[(int)UbiStatusRegisters.Input2EdidStatus] = (ushort)value; } }
		public bool Input2IsConnectionDetected { get { return (this[(int)UbiStatusRegisters.Input2ConnectionDetected] & (ushort)0x01) > 0; } set { if (value) this[(int)UbiStatusRegisters.Input2ConnectionDetected] |= (ushort)0x01; else this[(int)UbiStatusRegisters.Input2ConnectionDetected] &= unchecked((ushort)~0x01); } }
		public bool Input2IsDualLinkDetected { get { return (this[(int)UbiStatusRegisters.Input2ConnectionDetected] & (ushort)0x02) > 0; } set { if (value) { this[(int)UbiStatusRegisters.Input2ConnectionDetected] |= (ushort)0x02; } else { this[(int)UbiStatusRegisters.Input2ConnectionDetected] &= unchecked((ushort)~0x02); } } }

		public EdidStatus Output1EdidStatus { get { return (EdidStatus)this[(int)UbiStatusRegisters.Output1EdidStatus]; } set { this[(int)UbiStatusRegisters.Output1EdidStatus] = (ushort)value; } }
		/// <summary>
		/// Output connection state has no setter and tests bit 0 only.
		/// </summary>
		public bool Output1IsConnectionDetected { get { return (this[(int)UbiStatusRegisters.Output1ConnectionDetected] & 0x0001) > 0; } }

		public EdidStatus Output2EdidStatus { get { return (EdidStatus)this[(int)UbiStatusRegisters.Output2EdidStatus]; } set { this[(int)UbiStatusRegisters.Output2EdidStatus] = (ushort)value; } }
		public bool Output2IsConnectionDetected { get { return (this[(int)UbiStatusRegisters.Output2ConnectionDetected] & 0x0001) > 0; } }


		/// <summary>
		/// Channel index is zero-based: 0 selects the channel-1 flag and 1 the channel-2 flag. Any
		/// other index or channel type returns false. A flag counts only when its whole word equals
		/// 1, so 0x0003 reads false.
		/// </summary>
		public bool IsDataIOTransferInProcess(UbiChannelType channelType, int channelIndex)
		{

			if (channelType == UbiChannelType.Input)
			{
				if (channelIndex == 0)
					return this[(int)UbiStatusRegisters.Input1DataIOTransferFlag] == 1;
				if (channelIndex == 1)
					return this[(int)UbiStatusRegisters.Input2DataIOTransferFlag] == 1;

			}
			else if (channelType == UbiChannelType.Output)
			{
				if (channelIndex == 0)
					return this[(int)UbiStatusRegisters.Output1DataIOTransferFlag] == 1;
				if (channelIndex == 1)
					return this[(int)UbiStatusRegisters.Output2DataIOTransferFlag] == 1;
			}

			else if (channelType == UbiChannelType.Convert)
			{
				if (channelIndex == 0)
					return this[(int)UbiStatusRegisters.Convert1DataIOTransferFlag] == 1;
				if (channelIndex == 1)
					return this[(int)UbiStatusRegisters.Convert2DataIOTransferFlag] == 1;
			}

			return false;
		}

		/// <summary>
		/// True only when the word is exactly 1.
		/// </summary>
		public bool WasReadPacketReceived()
		{
			return this[(int)UbiStatusRegisters.ReadPacketReceived] == 1;
		}

		/// <summary>
		/// Clearing writes 0 into this packet's data, after which WasReadPacketReceived reports
		/// false.
		/// </summary>
		public void ClearReadPacketReceivedFlag()
		{
			this[(int)UbiStatusRegisters.ReadPacketReceived] = 0;
		}

		public bool WasWritePacketReceived()
		{
			return this[(int)UbiStatusRegisters.WritePacketReceived] == 1;
		}

		public void ClearWritePacketReceivedFlag()
		{
			// Same as the read flag: this writes 0 into this packet's data, after which
			// WasWritePacketReceived reports false.
			this[(int)UbiStatusRegisters.WritePacketReceived] = 0;
		}

		/// <summary>
		/// Tags the packet as Status; all registers keep the base packet's starting values.
		/// </summary>
		public UbiStatusPacket() : base(PacketType.Status) 
		{

		}

		/// <summary>
		/// IsFrameLocked reads the VTGGenlocked register, so it always matches the VTGGenlocked
		/// property.
		/// </summary>
		public bool IsFrameLocked() { return this[(int)UbiStatusRegisters.VTGGenlocked] == 1; }
		public bool isFrameSynced() { return this[(int)UbiStatusRegisters.FrameSynced] == 1; }
		public bool isGenlockRefValid() { return this[(int)UbiStatusRegisters.GenlockRefValid] == 1; }

		/// <summary>
		/// The VTG flags count as set only when the word is exactly 1, and setting one writes the
		/// whole word.
		/// </summary>
		public bool VTGLostReference {
			get { return this[(int)UbiStatusRegisters.VTGLostReference] == 1; }
			set { this[(int)UbiStatusRegisters.VTGLostReference] = value ? (ushort)1 : (ushort)0; }
		}

		public bool VTGLostLock {
			get { return this[(int)UbiStatusRegisters.VTGLostLock] == 1; }
			set { this[(int)UbiStatusRegisters.VTGLostLock] = value ? (ushort)1 : (ushort)0; }
		}

		public bool VTGGenlocked {
			get { return this[(int)UbiStatusRegisters.VTGGenlocked] == 1; }
			set { this[(int)UbiStatusRegisters.VTGGenlocked] = value ? (ushort)1 : (ushort)0; }
		}

		/// <summary>
		/// Temperatures are unsigned words widened to int, so no negative reading can come back; no
		/// unit conversion happens here.
		/// </summary>
		public int FPGATemperature {
			get { return this[(int)UbiStatusRegisters.FPGATemperature]; }
			set { this[(int)UbiStatusRegisters.FPGATemperature] = (ushort)value; }
		}

		public int BoardTemperature {
			get { return this[(int)UbiStatusRegisters.BoardTemperature]; }
			set { this[(int)UbiStatusRegisters.BoardTemperature] = (ushort)value; }
		}

		/// <summary>
		/// CPLD revision and build share one word: everything above the low nibble is the revision,
		/// and the low nibble is the build. For example, 0x0123 gives revision 0x12 (18) and build
		/// 3.
		/// </summary>
		public int CPLDRevision
		{
			get { return this[(int)UbiStatusRegisters.CPLDRevision] >> 4; }
		}

		public int CPLDBuild
		{
			get { return this[(int)UbiStatusRegisters.CPLDRevision] & 0x0F; }
		}

		public bool FPGALoadedFromBackupConfig {
			get { return this[(int)UbiStatusRegisters.FPGALoadedFromBackupConfig] == 1; }
			set { this[(int)UbiStatusRegisters.FPGALoadedFromBackupConfig] = value ? (ushort)1 : (ushort)0; }
		}

		/// <summary>
		/// The USB build words pack major in the high byte and minor in the low byte, so 0x0205
		/// reads as major 2, minor 5. The USB2 pair splits its own word the same way.
		/// </summary>
		public int USB1BuildMajor
		{
			get { return this[(int)UbiStatusRegisters.USB1BuildMajorMinor] >> 8; }
		}

		public int USB1BuildMinor
		{
			get { return this[(int)UbiStatusRegisters.USB1BuildMajorMinor] & 0xFF; }
		}

		public int USB2BuildMajor
		{
			get { return this[(int)UbiStatusRegisters.USB2BuildMajorMinor] >> 8; }
		}

		public int USB2BuildMinor
		{
			get { return this[(int)UbiStatusRegisters.USB2BuildMajorMinor] & 0xFF; }
		}

		/// <summary>
		/// The lock sense is inverted: a stored 0 means locked and any other value means unlocked,
		/// and setting true writes 0.
		/// </summary>
		public bool ProtectedFlashLocked {
			get { return this[(int)UbiStatusRegisters.ProtectedFlashLocked] == 0; }
			set { this[(int)UbiStatusRegisters.ProtectedFlashLocked] = value ? (ushort)0 : (ushort)1; }
		}
	}
}
