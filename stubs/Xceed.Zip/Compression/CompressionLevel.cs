// Stand-in for Xceed.Compression.CompressionLevel; values are the deflate levels handed to DotNetZip.
namespace Xceed.Compression
{
	public enum CompressionLevel
	{
		Level0 = 0, Level1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9
	}
}
