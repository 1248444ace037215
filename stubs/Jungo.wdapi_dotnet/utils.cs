// Stand-in for Jungo.wdapi_dotnet.utils: turns a WinDriver status into text.
namespace Jungo.wdapi_dotnet
{
	public static class utils
	{
		public static string Stat2Str(uint dwStatus)
		{
			return ((WD_ERROR_CODES)dwStatus).ToString();
		}
	}
}
