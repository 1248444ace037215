// Stand-in for Xceed.FileSystem.AbstractFolder: a place a file can be copied into.
namespace Xceed.FileSystem
{
	public abstract class AbstractFolder
	{
		/// <summary>Copies the file into this folder and returns the copy.</summary>
		internal abstract FileSystemItem Add(DiskFile file, bool replaceExistingFiles);
	}
}
