// Stand-in for Jungo.wdapi_dotnet.WD_TRANSFER: one transfer command run when an interrupt arrives.
namespace Jungo.wdapi_dotnet
{
	public struct WD_TRANSFER
	{
		public ulong dwPort;
		public uint cmdTrans;
	}
}
