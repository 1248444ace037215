// Stand-in for Jungo.wdapi_dotnet.WDC_ADDR_RW_OPTIONS: options of a block transfer.
namespace Jungo.wdapi_dotnet
{
	public enum WDC_ADDR_RW_OPTIONS : uint
	{
		WDC_ADDR_RW_DEFAULT = 0x0,
	}
}
