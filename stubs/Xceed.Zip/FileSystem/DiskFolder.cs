// Stand-in for Xceed.FileSystem.DiskFolder: a folder on disk.
using System.IO;

namespace Xceed.FileSystem
{
	public class DiskFolder : AbstractFolder
	{
		public DiskFolder(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; }

		internal override FileSystemItem Add(DiskFile file, bool replaceExistingFiles)
		{
			string target = Path.Combine(FullName, file.Name);
			File.Copy(file.FullName, target, replaceExistingFiles);
			return new DiskFile(target);
		}
	}
}
