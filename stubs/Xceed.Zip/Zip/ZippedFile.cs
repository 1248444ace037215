// Stand-in for Xceed.Zip.ZippedFile: an entry of a ZipArchive; renaming it rewrites the archive.
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public class ZippedFile : FileSystemItem
	{
		private readonly ZipArchive _archive;
		private string _name;

		internal ZippedFile(ZipArchive archive, string name)
		{
			_archive = archive;
			_name = name;
		}

		public override string Name
		{
			get { return _name; }
			set
			{
				string old = _name;
				_archive.Update(zip => zip[old].FileName = value);
				_name = value;
			}
		}
	}
}
