// Stand-in for Xceed.Zip.Licenser: holds the key callers set; this replacement needs none.
namespace Xceed.Zip
{
	public static class Licenser
	{
		public static string LicenseKey { get; set; }
	}
}
