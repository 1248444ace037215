/*
 * File-system contract covering existence checks, text and byte reads and writes, copy, move,
 * deletion of files and folders, creation times, folder file listings and enumeration of removable
 * drives.
 */
using System;
using System.Collections.Generic;

namespace Calrevel.Sys
{
    public interface IFileIO
    {
        bool DoesFileExist(string filename);
        string Read(string filename);
        byte[] ReadBytes(string filename);
        void Write(string filename, string content);
        void Write(string filename, byte[] content);
        void Copy(string sourceFilename, string destinationFilename);
        DateTime GetCreationTime(string file);
        void Delete(string file);
        void DeleteFolder(string folder);
        IEnumerable<string> GetRemovableDrives();
        IEnumerable<string> GetAllFilesInFolder(string fullFolderName);
        void Move(string source, string target);
    }
}
