// Stand-in for Jungo.wdapi_dotnet.WD_PCI_CARD_INFO: the slot of a card and the resources read for it.
namespace Jungo.wdapi_dotnet
{
	public class WD_PCI_CARD_INFO
	{
		public WD_PCI_SLOT pciSlot;
		public WD_CARD Card;
	}
}
