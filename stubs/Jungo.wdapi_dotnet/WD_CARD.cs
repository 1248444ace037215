// Stand-in for Jungo.wdapi_dotnet.WD_CARD: the resource list of a card.
namespace Jungo.wdapi_dotnet
{
	public struct WD_CARD
	{
		public uint dwItems;
		public WD_ITEMS[] Item;
	}
}
