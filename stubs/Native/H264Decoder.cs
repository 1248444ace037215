// Stands in for the native DXVA H.264 decoder (H264Decoder, 028). No decoder is available here: buffers
// are accepted and dropped, and hardware acceleration is reported as not in use.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct H264Decoder
{
	private decoder_mode m_mode;
	private uint m_lastTimestamp;

	public static H264Decoder* Create()
	{
		return (H264Decoder*)Module1.@new((ulong)sizeof(H264Decoder));
	}

	public void Init(decoder_mode mode)
	{
		m_mode = mode;
	}

	public void DecodeBuffer(byte* data, int dataSize, bool isHeader, uint timestamp)
	{
		m_lastTimestamp = timestamp;
	}

	public void StopDecoding()
	{
	}

	public void Flush()
	{
	}

	public void ClearBuffers()
	{
	}

	public bool IsUsingHardwareAcceleration()
	{
		return false;
	}
}
