// Stand-in for Jungo.wdapi_dotnet.WD_PCI_SLOT: bus, slot and function of a PCI card.
namespace Jungo.wdapi_dotnet
{
	public struct WD_PCI_SLOT
	{
		public uint dwBus;
		public uint dwSlot;
		public uint dwFunction;
	}
}
