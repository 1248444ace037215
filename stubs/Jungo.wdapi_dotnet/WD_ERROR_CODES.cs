// Stand-in for Jungo.wdapi_dotnet.WD_ERROR_CODES: the WinDriver status codes this stand-in returns
// (values as in WinDriver's windrvr.h; 025 names 0x20000011 and 0x2000001B itself).
namespace Jungo.wdapi_dotnet
{
	public enum WD_ERROR_CODES : uint
	{
		WD_STATUS_SUCCESS = 0x0,
		WD_INVALID_HANDLE = 0x20000001,
		WD_DEVICE_NOT_FOUND = 0x2000000F,
		WD_OPERATION_ALREADY_DONE = 0x20000011,
		WD_INVALID_PARAMETER = 0x2000001B,
	}
}
