// Stand-in for Jungo.wdapi_dotnet.WDC_PCI_SCAN_RESULT: the cards a PCI scan found.
namespace Jungo.wdapi_dotnet
{
	public class WDC_PCI_SCAN_RESULT
	{
		public uint dwNumDevices;
		public WD_PCI_ID[] deviceId = new WD_PCI_ID[0];
		public WD_PCI_SLOT[] deviceSlot = new WD_PCI_SLOT[0];
	}
}
