// Stand-in for Jungo.wdapi_dotnet.WD_CARD_REGISTER: the registered resources of an open device.
namespace Jungo.wdapi_dotnet
{
	public struct WD_CARD_REGISTER
	{
		public WD_CARD Card;
	}
}
