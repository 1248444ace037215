// Stand-in for Jungo.wdapi_dotnet.WD_INTERRUPT: interrupt information of a device (no member is read).
namespace Jungo.wdapi_dotnet
{
	public struct WD_INTERRUPT
	{
	}
}
