// Stands in for the native encoder pipeline interface (IPipeline, 033). No H.264 encoder is available here:
// the pipeline keeps its settings (size, GOP, bitrate, compositor) and counts the frames it is given, but
// hands back no encoded frames.
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct IPipeline
{
	private int m_width;
	private int m_height;
	private int m_gopLength;
	private int m_bitRateKbps;
	private IntPtr m_compositor;
	private ulong m_framesSubmitted;

	public void Init(int width, int height, int gopLength, int bitRateKbps)
	{
		m_width = width;
		m_height = height;
		m_gopLength = gopLength;
		m_bitRateKbps = bitRateKbps;
	}

	public void SetCompositor(IntPtr compositor)
	{
		m_compositor = compositor;
	}

	public void EncodeFrame(byte* data, int dataSize, int imagePixelDepthType, ulong timestamp)
	{
		m_framesSubmitted++;
	}

	public void EncodeCompositorOutput(int outputIndex, ulong timestamp)
	{
		m_framesSubmitted++;
	}

	/// <summary>Copies the next encoded frame to frameData; returns its length, 0 when none is ready.</summary>
	public int GetEncodedFrame(byte* frameData, ulong* timestamp)
	{
		*timestamp = 0;
		return 0;
	}

	public void SetBitrate(int bitRateKbps)
	{
		m_bitRateKbps = bitRateKbps;
	}

	public void ScaleBitrate(double factor)
	{
		m_bitRateKbps = (int)(m_bitRateKbps * factor);
	}

	public int GetBitrate()
	{
		return m_bitRateKbps;
	}

	public void Stop()
	{
	}
}
