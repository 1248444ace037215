// Stand-in for Jungo.wdapi_dotnet.WD_DMA_PAGE: one page of a locked DMA buffer.
namespace Jungo.wdapi_dotnet
{
	public struct WD_DMA_PAGE
	{
		public ulong pPhysicalAddr;
	}
}
