// Stand-in for Jungo.wdapi_dotnet.WDC_SLOT: the location part of a WDC_DEVICE (PCI only here).
namespace Jungo.wdapi_dotnet
{
	public struct WDC_SLOT
	{
		public WD_PCI_SLOT pciSlot;
	}
}
