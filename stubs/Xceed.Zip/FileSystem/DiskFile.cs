// Stand-in for Xceed.FileSystem.DiskFile: a file on disk.
using System.IO;

namespace Xceed.FileSystem
{
	public class DiskFile : FileSystemItem
	{
		public DiskFile(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; private set; }

		/// <summary>Renaming moves the file within its folder.</summary>
		public override string Name
		{
			get { return Path.GetFileName(FullName); }
			set
			{
				string target = Path.Combine(Path.GetDirectoryName(FullName), value);
				File.Move(FullName, target);
				FullName = target;
			}
		}

		/// <summary>Creates the file empty, replacing any existing one.</summary>
		public void Create()
		{
			File.Create(FullName).Dispose();
		}

		public FileSystemItem CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
		{
			return destinationFolder.Add(this, replaceExistingFiles);
		}
	}
}
