// Stand-in for Xceed.FileSystem.Licenser: holds the key callers set; this replacement needs none.
namespace Xceed.FileSystem
{
	public static class Licenser
	{
		public static string LicenseKey { get; set; }
	}
}
