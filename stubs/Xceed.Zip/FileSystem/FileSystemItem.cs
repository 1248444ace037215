// Stand-in for Xceed.FileSystem.FileSystemItem: a named file on disk or inside a zip archive.
namespace Xceed.FileSystem
{
	public abstract class FileSystemItem
	{
		public abstract string Name { get; set; }
	}
}
