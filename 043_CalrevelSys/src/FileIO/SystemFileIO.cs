using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calrevel.Sys.FileIO
{
    /// <summary>
    /// IFileIO on System.IO. Removable drives come from DriveInfo.
    /// </summary>
    public class SystemFileIO : IFileIO
    {
        public bool DoesFileExist(string filename)
        {
            return File.Exists(filename);
        }

        public string Read(string filename)
        {
            return File.ReadAllText(filename);
        }

        public byte[] ReadBytes(string filename)
        {
            return File.ReadAllBytes(filename);
        }

        public void Write(string filename, string content)
        {
            File.WriteAllText(filename, content);
        }

        public void Write(string filename, byte[] content)
        {
            File.WriteAllBytes(filename, content);
        }

        /// <summary>
        /// Overwrites the destination when it exists.
        /// </summary>
        public void Copy(string sourceFilename, string destinationFilename)
        {
            File.Copy(sourceFilename, destinationFilename, true);
        }

        public DateTime GetCreationTime(string file)
        {
            return File.GetCreationTime(file);
        }

        /// <summary>
        /// A missing file is not an error.
        /// </summary>
        public void Delete(string file)
        {
            File.Delete(file);
        }

        /// <summary>
        /// Deletes the folder with everything in it; a missing folder is not an error.
        /// </summary>
        public void DeleteFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Root folders (e.g. "E:\") of the removable drives that are ready.
        /// </summary>
        public IEnumerable<string> GetRemovableDrives()
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => d.RootDirectory.FullName)
                .ToList();
        }

        /// <summary>
        /// Full paths of the files directly in the folder.
        /// </summary>
        public IEnumerable<string> GetAllFilesInFolder(string fullFolderName)
        {
            return Directory.GetFiles(fullFolderName);
        }

        public void Move(string source, string target)
        {
            File.Move(source, target);
        }
    }
}
