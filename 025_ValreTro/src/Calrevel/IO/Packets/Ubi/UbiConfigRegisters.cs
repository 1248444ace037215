namespace Calrevel.IO.Packets.Ubi
{
	/// <summary>
	/// Word indexes of the configuration packet's registers. Their real positions are the firmware's
	/// layout and are not in the code, so the members carry plain consecutive values.
	/// </summary>
	public enum UbiConfigRegisters
	{
		Mode,
		Output1Enable,
		Output2Enable,
		Input1PixelFormat,
		Input1HotplugToggle,
		Chnl1Mode,
		Input1Disable,
		Input2PixelFormat,
		Input2HotplugToggle,
		Chnl2Mode,
		Input2Disable,
		Output1PixelFormat,
		Output2PixelFormat,
		VFrequency,
		VTotal,
		VActive,
		VFrontPorch,
		VSyncWidth,
		HTotal,
		HActive,
		HFrontPorch,
		HSyncWidth,
		FrameLockEnable,
		UpdateTimingFlag,
		DVISyncs,
		GenlockHOffset,
		GenlockVOffset,
		BackChannelFirstFrame,
		BackChannelEnable,
		LEDLight1,
		LEDLight2,
		LEDLight3,
		Fan,
		FPGAFan,
		AmbientFan,
		Output1HDCPEnabled,
		Output2HDCPEnabled,
		Input1HDCPCapabilities,
		Input2HDCPCapabilities
	}
}
