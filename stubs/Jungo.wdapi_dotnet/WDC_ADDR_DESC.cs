// Stand-in for Jungo.wdapi_dotnet.WDC_ADDR_DESC: one address space (BAR) of an open device.
namespace Jungo.wdapi_dotnet
{
	public struct WDC_ADDR_DESC
	{
		public uint dwAddrSpace;
		public bool fIsMemory;
		public uint dwItemIndex;
		public ulong dwBytes;
		public ulong kptAddr;
	}
}
