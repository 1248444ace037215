// Stand-in for Jungo.wdapi_dotnet.WDC_ID: the ID part of a WDC_DEVICE (PCI only here).
namespace Jungo.wdapi_dotnet
{
	public struct WDC_ID
	{
		public WD_PCI_ID pciId;
	}
}
