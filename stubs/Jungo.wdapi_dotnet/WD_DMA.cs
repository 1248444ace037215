// Stand-in for Jungo.wdapi_dotnet.WD_DMA: a locked DMA buffer and its pages.
namespace Jungo.wdapi_dotnet
{
	public class WD_DMA
	{
		public WD_DMA_PAGE[] Page = new WD_DMA_PAGE[0];
	}
}
