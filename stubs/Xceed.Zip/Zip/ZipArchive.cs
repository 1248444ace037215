// Stand-in for Xceed.Zip.ZipArchive: a zip file on disk, read and written through DotNetZip (Ionic.Zip).
// Like the original without BeginUpdate, every change is written to the file at once.
using System;
using System.IO;
using Ionic.Zip;
using Xceed.Compression;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public class ZipArchive : AbstractFolder
	{
		private readonly DiskFile _zipFile;

		public ZipArchive(DiskFile zipFile)
		{
			_zipFile = zipFile;
		}

		public string DefaultDecryptionPassword { get; set; }

		public string DefaultEncryptionPassword { get; set; }

		public CompressionLevel DefaultCompressionLevel { get; set; } = CompressionLevel.Level6;

		public EncryptionMethod DefaultEncryptionMethod { get; set; }

		/// <summary>Extracts the entries (those in sub-folders only when recursive) into a disk folder.</summary>
		public void CopyFilesTo(AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles)
		{
			string target = ((DiskFolder)destinationFolder).FullName;
			using (ZipFile zip = ZipFile.Read(_zipFile.FullName))
			{
				foreach (ZipEntry entry in zip)
				{
					if (!recursive && entry.FileName.TrimEnd('/').Contains("/"))
						continue;
					entry.ExtractWithPassword(target, replaceExistingFiles
						? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw,
						DefaultDecryptionPassword);
				}
			}
		}

		internal override FileSystemItem Add(DiskFile file, bool replaceExistingFiles)
		{
			string name = file.Name;
			Update(zip =>
			{
				if (zip[name] != null)
				{
					if (!replaceExistingFiles)
						throw new IOException("The archive already holds " + name);
					zip.RemoveEntry(name);
				}
				zip.CompressionLevel = (Ionic.Zlib.CompressionLevel)(int)DefaultCompressionLevel;
				zip.Password = DefaultEncryptionPassword;
				zip.Encryption = string.IsNullOrEmpty(DefaultEncryptionPassword) ? EncryptionAlgorithm.None
					: DefaultEncryptionMethod == EncryptionMethod.WinZipAes ? EncryptionAlgorithm.WinZipAes256 : EncryptionAlgorithm.PkzipWeak;
				zip.AddEntry(name, File.ReadAllBytes(file.FullName));
			});
			return new ZippedFile(this, name);
		}

		/// <summary>Opens the archive (an empty file counts as a new one), applies the change and saves it.</summary>
		internal void Update(Action<ZipFile> change)
		{
			using (ZipFile zip = new FileInfo(_zipFile.FullName).Length == 0 ? new ZipFile() : ZipFile.Read(_zipFile.FullName))
			{
				change(zip);
				zip.Save(_zipFile.FullName);
			}
		}
	}
}
