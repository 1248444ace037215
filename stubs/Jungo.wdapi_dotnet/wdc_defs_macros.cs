// Stand-in for Jungo.wdapi_dotnet.wdc_defs_macros: WinDriver's helper macros.
namespace Jungo.wdapi_dotnet
{
	public static class wdc_defs_macros
	{
		/// <summary>
		/// Whether the device is handled by a kernel plug-in; no device here has one.
		/// </summary>
		public static bool WDC_IS_KP(WDC_DEVICE pDev)
		{
			return false;
		}
	}
}
