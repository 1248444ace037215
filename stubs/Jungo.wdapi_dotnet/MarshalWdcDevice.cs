// Stand-in for Jungo.wdapi_dotnet.MarshalWdcDevice: marshals a WDC_DEVICE to native memory; nothing
// calls into it here.
namespace Jungo.wdapi_dotnet
{
	public class MarshalWdcDevice
	{
	}
}
