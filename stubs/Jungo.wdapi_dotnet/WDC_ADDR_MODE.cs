// Stand-in for Jungo.wdapi_dotnet.WDC_ADDR_MODE: access width of a block transfer.
namespace Jungo.wdapi_dotnet
{
	public enum WDC_ADDR_MODE : uint
	{
		WDC_MODE_8 = 1,
		WDC_MODE_16 = 2,
		WDC_MODE_32 = 4,
		WDC_MODE_64 = 8,
	}
}
