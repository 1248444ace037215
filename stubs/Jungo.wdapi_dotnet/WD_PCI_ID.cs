// Stand-in for Jungo.wdapi_dotnet.WD_PCI_ID: vendor and device ID of a PCI card.
namespace Jungo.wdapi_dotnet
{
	public struct WD_PCI_ID
	{
		public uint dwVendorId;
		public uint dwDeviceId;
	}
}
