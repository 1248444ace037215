// Stand-in for Xceed.Compression.Licenser: holds the key callers set; this replacement needs none.
namespace Xceed.Compression
{
	public static class Licenser
	{
		public static string LicenseKey { get; set; }
	}
}
