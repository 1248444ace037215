/*
 * Exposes the Ubi configuration packet's 16-bit registers as typed properties, reached through the
 * base packet's indexer with the register enum as the index. Plain values are copied as they are,
 * and single-bit flags are written as whole words of 0 or 1. Pixel formats pass through a swap,
 * and the LED and fan settings are split across, or spread over, several registers.
 * FromOutputConfig copies a whole timing setup from an OutputConfigUbi and raises UpdateTimingFlag
 * when those writes set DataChanged.
 */
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using System;
using Calrevel.Common;
using ValreTro.Common;

namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// A newly built packet has both outputs on and the fans at Low; every other register starts at
	/// whatever the base packet holds.
	/// </summary>
	public class UbiConfigPacket : UbiPacket
	{
		public UbiMode Mode
		{
			get { return (UbiMode)this[(int)UbiConfigRegisters.Mode]; }
			set { this[(int)UbiConfigRegisters.Mode] = (ushort)value; }
		}

		/// <summary>
		/// Flag properties read only bit 0 but write the whole word, so setting one clears any
		/// other bits that register held; a stored 0x0002 reads as false.
		/// </summary>
		public bool IsOutput1Enabled { get { return (this[(int)UbiConfigRegisters.Output1Enable] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.Output1Enable] = value ? (ushort)1 : (ushort)0; } }
		public bool IsOutput2Enabled { get { return (this[(int)UbiConfigRegisters.Output2Enable] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.Output2Enable] = value ? (ushort)1 : (ushort)0; } }


		/// <summary>
		/// Pixel formats are swapped on both read and write, so the RGB and YUV422 pairs sit in the
		/// register under each other's codes while callers get back what they set; formats outside
		/// those four pass through unchanged.
		/// </summary>
		public UbiPixelFormat Input1PixelFormat { get { return InvertPixelFormat((UbiPixelFormat)this[(int)UbiConfigRegisters.Input1PixelFormat]); } set { this[(int)UbiConfigRegisters.Input1PixelFormat] = (ushort)InvertPixelFormat(value); } }

		public bool Input1HotplugToggle { get { return (this[(int)UbiConfigRegisters.Input1HotplugToggle] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.Input1HotplugToggle] = value ? (ushort)1 : (ushort)0; } }
		public UbiChannelMode Chnl1Mode { get { return (UbiChannelMode)this[(int)UbiConfigRegisters.Chnl1Mode]; } set { this[(int)UbiConfigRegisters.Chnl1Mode] = (ushort)value; } }


		/// <summary>
		/// Input enable is the inverse of the Disable register: setting true writes 0 there, and
		/// reading tests bit 0 of it.
		/// </summary>
		public bool IsInput1Enabled { get { return !IsInput1Disabled; } set { IsInput1Disabled = !value; } }
		public bool IsInput1Disabled { get { return (this[(int)UbiConfigRegisters.Input1Disable] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.Input1Disable] = value ? (ushort)1 : (ushort)0; } }

		public UbiPixelFormat Input2PixelFormat { get { return InvertPixelFormat((UbiPixelFormat)this[(int)UbiConfigRegisters.Input2PixelFormat]); } set { this[(int)UbiConfigRegisters.Input2PixelFormat] = (ushort)InvertPixelFormat(value); } }

		public bool Input2HotplugToggle { get { return (this[(int)UbiConfigRegisters.Input2HotplugToggle] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.Input2HotplugToggle] = value ? (ushort)1 : (ushort)0; } }
		public UbiChannelMode Chnl2Mode { get { return (UbiChannelMode)this[(int)UbiConfigRegisters.Chnl2Mode]; } set { this[(int)UbiConfigRegisters.Chnl2Mode] = (ushort)value; } }


		public bool IsInput2Enabled { get { return !IsInput2Disabled; } set { IsInput2Disabled = !value; } }
		public bool IsInput2Disabled { get { return (this[(int)UbiConfigRegisters.Input2Disable] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.Input2Disable] = value ? (ushort)1 : (ushort)0; } }



		public UbiPixelFormat Output1PixelFormat { get { return InvertPixelFormat((UbiPixelFormat)this[(int)UbiConfigRegisters.Output1PixelFormat]); } set { this[(int)UbiConfigRegisters.Output1PixelFormat] = (ushort)InvertPixelFormat(value); } }
		public UbiPixelFormat Output2PixelFormat { get { return InvertPixelFormat((UbiPixelFormat)this[(int)UbiConfigRegisters.Output2PixelFormat]); } set { this[(int)UbiConfigRegisters.Output2PixelFormat] = (ushort)InvertPixelFormat(value); } }

		/// <summary>
		/// Timing values are copied word for word with no range or consistency check;
		/// FromOutputConfig fills these same registers.
		/// </summary>
		public ushort VFrequency { get { return this[(int)UbiConfigRegisters.VFrequency]; } set { this[(int)UbiConfigRegisters.VFrequency] = value; } }
		public ushort VTotal { get { return this[(int)UbiConfigRegisters.VTotal]; } set { this[(int)UbiConfigRegisters.VTotal] = value; } }
		public ushort VActive { get { return this[(int)UbiConfigRegisters.VActive]; } set { this[(int)UbiConfigRegisters.VActive] = value; } }
		public ushort VFrontPorch { get { return this[(int)UbiConfigRegisters.VFrontPorch]; } set { this[(int)UbiConfigRegisters.VFrontPorch] = value; } }
		public ushort VSyncWidth { get { return this[(int)UbiConfigRegisters.VSyncWidth]; } set { this[(int)UbiConfigRegisters.VSyncWidth] = value; } }

		public ushort HTotal { get { return this[(int)UbiConfigRegisters.HTotal]; } set { this[(int)UbiConfigRegisters.HTotal] = value; } }
		public ushort HActive { get { return this[(int)UbiConfigRegisters.HActive]; } set { this[(int)UbiConfigRegisters.HActive] = value; } }
		public ushort HFrontPorch { get { return this[(int)UbiConfigRegisters.HFrontPorch]; } set { this[(int)UbiConfigRegisters.HFrontPorch] = value; } }
		public ushort HSyncWidth { get { return this[(int)UbiConfigRegisters.HSyncWidth]; } set { this[(int)UbiConfigRegisters.HSyncWidth] = value; } }

		public bool EnableFrameLock { get { return (this[(int)UbiConfigRegisters.FrameLockEnable] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.FrameLockEnable] = value ? (ushort)1 : (ushort)0; } }
		/// <summary>
		/// FromOutputConfig is the only code here that sets UpdateTimingFlag by itself, and nothing
		/// here clears it.
		/// </summary>
		public bool UpdateTimingFlag { get { return (this[(int)UbiConfigRegisters.UpdateTimingFlag] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.UpdateTimingFlag] = value ? (ushort)1 : (ushort)0; } }


		public ushort DVISyncs { get { return this[(int)UbiConfigRegisters.DVISyncs]; } set { this[(int)UbiConfigRegisters.DVISyncs] = value; } }
		public ushort GenlockHOffset { get { return this[(int)UbiConfigRegisters.GenlockHOffset]; } set { this[(int)UbiConfigRegisters.GenlockHOffset] = value; } }
		public ushort GenlockVOffset { get { return this[(int)UbiConfigRegisters.GenlockVOffset]; } set { this[(int)UbiConfigRegisters.GenlockVOffset] = value; } }

		public bool BackChannelFirstFrame { get { return (this[(int)UbiConfigRegisters.BackChannelFirstFrame] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.BackChannelFirstFrame] = value ? (ushort)1 : (ushort)0; } }

		public bool EnableBackChannel { get { return (this[(int)UbiConfigRegisters.BackChannelEnable] & (ushort)0x01) > 0; } set { this[(int)UbiConfigRegisters.BackChannelEnable] = value ? (ushort)1 : (ushort)0; } }

		/// <summary>
		/// The mode lives in the high byte of LEDLight1, beside the red level in its low byte. The
		/// getter returns the high byte masked in place, not shifted down, so a Blink pattern reads
		/// back as the enum cast of 0x0100.
		/// </summary>
		public UbiLedMode LEDMode
		{
			get { return (UbiLedMode)(this[(int)UbiConfigRegisters.LEDLight1] & 0xFF00); }
			set
			{
				// Each case keeps the low byte and puts 0x00 to 0x03 in the high byte; for
				// example, a LEDLight1 of 0x02A0 set to Blink becomes 0x01A0. A value outside
				// these four cases leaves LEDLight1 as it was.
				switch (value)
				{
					case UbiLedMode.Solid:
						this[(int)UbiConfigRegisters.LEDLight1] = (ushort)(this[(int)UbiConfigRegisters.LEDLight1] & 0xFF);
						break;
					case UbiLedMode.Blink:
						this[(int)UbiConfigRegisters.LEDLight1] = (ushort)((this[(int)UbiConfigRegisters.LEDLight1] & 0xFF) | 0x0100);
						break;
					case UbiLedMode.Ramp:
						this[(int)UbiConfigRegisters.LEDLight1] = (ushort)((this[(int)UbiConfigRegisters.LEDLight1] & 0xFF) | 0x0200);
						break;
					case UbiLedMode.SawTooth:
						this[(int)UbiConfigRegisters.LEDLight1] = (ushort)((this[(int)UbiConfigRegisters.LEDLight1] & 0xFF) | 0x0300);
						break;
				}

				// Every set, whether the mode was recognised or not, also ORs 0x7F00 into
				// LEDLight2 and leaves its low byte alone.
				this[(int)UbiConfigRegisters.LEDLight2] = (ushort)(this[(int)UbiConfigRegisters.LEDLight2] | 0x7F00);
			}
		}

		/// <summary>
		/// Only the low 8 bits of the value are stored and the mode byte is kept, so a red of 300
		/// stores 44.
		/// </summary>
		public ushort RedLEDLight { get { return (ushort)(this[(int)UbiConfigRegisters.LEDLight1] & 0xFF); } set { this[(int)UbiConfigRegisters.LEDLight1] = (ushort)((this[(int)UbiConfigRegisters.LEDLight1] & 0xFF00) + (value & 0xFF)); } }
		/// <summary>
		/// Green reads and writes 8 bits and keeps the top nibble, so bits 8-11 are cleared
		/// by any green write, including the 0x7F00 bits set by LEDMode.
		/// </summary>
		public ushort GreenLEDLight { get { return (ushort)(this[(int)UbiConfigRegisters.LEDLight2] & 0xFF); } set { this[(int)UbiConfigRegisters.LEDLight2] = (ushort)((this[(int)UbiConfigRegisters.LEDLight2] & 0xF000) + (value & 0xFF)); } }
		/// <summary>
		/// Blue follows the red rule on LEDLight3: the low byte is replaced and the high byte is
		/// kept.
		/// </summary>
		public ushort BlueLEDLight { get { return (ushort)(this[(int)UbiConfigRegisters.LEDLight3] & 0xFF); } set { this[(int)UbiConfigRegisters.LEDLight3] = (ushort)((this[(int)UbiConfigRegisters.LEDLight3] & 0xFF00) + (value & 0xFF)); } }

		/// <summary>
		/// Setting writes the same raw value to all three fan registers; reading looks only at Fan
		/// and snaps it to the nearest defined speed.
		/// </summary>
		public UbiFanSpeed FanSpeed
		{
			get { return GetClosestFanSpeed(this[(int)UbiConfigRegisters.Fan]); }
			set
			{
				this[(int)UbiConfigRegisters.Fan] = (ushort)value;
				this[(int)UbiConfigRegisters.FPGAFan] = (ushort)value;
				this[(int)UbiConfigRegisters.AmbientFan] = (ushort)value;
			}
		}

		/// <summary>
		/// HDCP enable reads true only when the whole word is exactly 1, unlike the flag properties
		/// above that test bit 0.
		/// </summary>
		public bool Output1HDCPEnabled { get { return this[(int)UbiConfigRegisters.Output1HDCPEnabled] == 1; } set { this[(int)UbiConfigRegisters.Output1HDCPEnabled] = value ? (ushort)1 : (ushort)0; } }
		public bool Output2HDCPEnabled { get { return this[(int)UbiConfigRegisters.Output2HDCPEnabled] == 1; } set { this[(int)UbiConfigRegisters.Output2HDCPEnabled] = value ? (ushort)1 : (ushort)0; } }
		/// <summary>
		/// Capabilities are a raw cast, so a register value with no matching enum member still
		/// comes back as that number.
		/// </summary>
		public UbiHDCPCapbilities Input1HDCPCapabilities { get { return (UbiHDCPCapbilities)this[(int)UbiConfigRegisters.Input1HDCPCapabilities]; } set { this[(int)UbiConfigRegisters.Input1HDCPCapabilities] = (ushort)value; } }
		public UbiHDCPCapbilities Input2HDCPCapabilities { get { return (UbiHDCPCapbilities)this[(int)UbiConfigRegisters.Input2HDCPCapabilities]; } set { this[(int)UbiConfigRegisters.Input2HDCPCapabilities] = (ushort)value; } }


		public UbiConfigPacket()
			: base(PacketType.Config)
		{
			IsOutput1Enabled = true;
			IsOutput2Enabled = true;
			FanSpeed = UbiFanSpeed.Low;
		}

		/// <summary>
		/// Copies refresh rate, timing, sync type, genlock offsets and back-channel settings into
		/// their registers. A null config leaves the packet and DataChanged untouched.
		/// </summary>
		public void FromOutputConfig(OutputConfigUbi config)
		{
			if (config == null)
				return;

			// DataChanged is saved and then cleared so that the check after the writes reflects
			// only these writes; without clearing, an earlier change would raise UpdateTimingFlag
			// even for identical timing.
			bool allowDataChanged = DataChanged;
			DataChanged = false;

			this[(int)UbiConfigRegisters.VFrequency] = config.RefreshRate.GetUbiValue();

			// The (ushort) casts keep only the low 16 bits of the config's values.
			this[(int)UbiConfigRegisters.VTotal] = (ushort)config.VTotal;
			this[(int)UbiConfigRegisters.VActive] = (ushort)config.VActive;
			this[(int)UbiConfigRegisters.VFrontPorch] = (ushort)config.VFrontPorch;
			this[(int)UbiConfigRegisters.VSyncWidth] = (ushort)config.VSyncWidth;

			this[(int)UbiConfigRegisters.HTotal] = (ushort)config.HTotal;
			this[(int)UbiConfigRegisters.HActive] = (ushort)config.HActive;
			this[(int)UbiConfigRegisters.HFrontPorch] = (ushort)config.HFrontPorch;
			this[(int)UbiConfigRegisters.HSyncWidth] = (ushort)config.HSyncWidth;

			// Flags are written as whole words of 0 or 1, the same way the matching properties
			// write them.
			this[(int)UbiConfigRegisters.FrameLockEnable] = config.IsFrameLockEnabled ? (ushort)1 : (ushort)0;
			this[(int)UbiConfigRegisters.DVISyncs] = (ushort)config.SyncType;
			this[(int)UbiConfigRegisters.GenlockHOffset] = (ushort)config.GenlockHOffset;
			this[(int)UbiConfigRegisters.GenlockVOffset] = (ushort)config.GenlockVOffset;

			this[(int)UbiConfigRegisters.BackChannelEnable] = config.IsBackChannelEnabled ? (ushort)1 : (ushort)0;
			this[(int)UbiConfigRegisters.BackChannelFirstFrame] = config.IsBackchannelMaster ? (ushort)1 : (ushort)0;
			// Both back-channel settings are traced at MORE level after they are written.
			TraceQueue.TraceOld("BackChannel: " + config.IsBackChannelEnabled, TracingLevel.MORE);
			TraceQueue.TraceOld("Master:      " + config.IsBackchannelMaster, TracingLevel.MORE);

			//if we change a key data member, set the timing flag to update it
			if (DataChanged)
				this[(int)UbiConfigRegisters.UpdateTimingFlag] = 1;

			// Restores the earlier flag while keeping any change recorded here, including the
			// UpdateTimingFlag write.
			DataChanged = allowDataChanged || DataChanged;
		}

		/// <summary>
		/// Walks every UbiFanSpeed value and keeps the one at the smallest absolute distance; only
		/// a strictly smaller distance replaces the current pick, so a tie keeps the value met
		/// first. If the defined values were 10 and 20, a stored 14 would give 10, and 15 would
		/// also give 10. An enum with no members would give the default, numeric 0.
		/// </summary>
		private UbiFanSpeed GetClosestFanSpeed(ushort value)
		{
			int closest = int.MaxValue;
			UbiFanSpeed? fanSpeed = null;
			foreach (UbiFanSpeed speed in Enum.GetValues(typeof(UbiFanSpeed)))
			{
				int distance = Math.Abs((int)speed - value);
				if (distance < closest)
				{
					closest = distance;
					fanSpeed = speed;
				}
			}
			return fanSpeed.GetValueOrDefault();
		}
		/// <summary>
		/// The swap is its own inverse, so applying it on both get and set makes a round trip
		/// return the same format.
		/// </summary>
		private UbiPixelFormat InvertPixelFormat(UbiPixelFormat format)
		{
			switch (format)
			{
				case UbiPixelFormat.RGB: return UbiPixelFormat.YUV422;
				case UbiPixelFormat.YUV422: return UbiPixelFormat.RGB;
				case UbiPixelFormat.RGBdl: return UbiPixelFormat.YUV422dl;
				case UbiPixelFormat.YUV422dl: return UbiPixelFormat.RGBdl;
				default: return format;
			}
		}
	}
}
