// Stands in for the native media demuxer (VelroTra, 032). No demuxer is available here: data is accepted,
// every operation reports DemuxStatus_Unsupported (-20) and nothing is ever demuxed.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct VelroTra
{
	private const int DemuxStatus_Unsupported = -20;

	private ulong m_totalVideoSize;

	public static void initializeStorage(VelroTra* storage, uint count)
	{
	}

	public static VelroTra* construct(VelroTra* storage)
	{
		storage->m_totalVideoSize = 0;
		return storage;
	}

	public void resetInputOffsets()
	{
	}

	public void resetInputOffset(uint bufferIndex, uint startingOffset)
	{
	}

	public int addDataToDemux_External(uint bufferIndex, byte* data, ulong dataSize)
	{
		return DemuxStatus_Unsupported;
	}

	public void setEndingDataBlock(byte* data, ulong dataSize, uint dataOffset)
	{
	}

	public int initDemuxing()
	{
		return DemuxStatus_Unsupported;
	}

	public void deinitDemuxing()
	{
	}

	public bool isInitialized()
	{
		return false;
	}

	public void setTotalVideoSizeExternal(ulong size)
	{
		m_totalVideoSize = size;
	}

	public int seek(double seconds)
	{
		return DemuxStatus_Unsupported;
	}

	public double getDurationSeconds()
	{
		return 0;
	}

	public int getBitRate()
	{
		return 0;
	}

	public float getFrameRate()
	{
		return 0;
	}

	public int getRotationAngle()
	{
		return 0;
	}

	public ulong getAmountOfBufferedDataAvailableToDemux(int bufferNum)
	{
		return 0;
	}

	public ulong getTotalAmountOfDataLeftToDemux()
	{
		return 0;
	}

	public ulong getAmountOfDataLeftToBuffer(int bufferNum)
	{
		return 0;
	}

	public ulong getTotalVideoSize()
	{
		return m_totalVideoSize;
	}

	public int currentDecodingOffset_external(int bufferNum)
	{
		return 0;
	}

	public int currentInputOffset_external(int bufferNum)
	{
		return 0;
	}

	public double getBufferingProgress()
	{
		return 0;
	}

	public double getDemuxingProgress()
	{
		return 0;
	}

	public double getDemuxingProgressInSeconds()
	{
		return 0;
	}

	public void closeMedia()
	{
	}
}
