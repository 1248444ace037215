// Stand-in for Jungo.wdapi_dotnet.WD_DMA_OPTIONS: options of a DMA buffer lock (values as in windrvr.h).
namespace Jungo.wdapi_dotnet
{
	public enum WD_DMA_OPTIONS : uint
	{
		DMA_TO_FROM_DEVICE = 0x60,
	}
}
