/*
 * File system operations for the update steps, built on System.IO, ZipFile and the Visual Basic
 * FileSystem copy. Most methods handle a missing folder by returning early. ClearDirectory is the
 * deletion routine that MoveFolder, DeleteExtractDirectory and CleanUpdateDirectory reuse, and it
 * resets file attributes before deleting. Depending on the method, failures come back as a false
 * result or an exception, and they are logged through DefaultAppStart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Calrevel.Sys;
using Calrevel.Sys.Console;
using Microsoft.VisualBasic.FileIO;

namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater.FileHelper
{
    public class StandardFileHelper : IFileHelper
    {
        /// <summary>
        /// Copies files with overwrite, and when recursive, copies each subfolder into a target
        /// subfolder of the same name. Returns false if the source is missing at any level, which
        /// stops the rest of the copy.
        /// </summary>
        private bool copyFolderToFolder(string sourceFolder, string targetFolder, bool recursive)
        {
            if (!Directory.Exists(sourceFolder)) return false;

            if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);
            foreach (string file in Directory.GetFiles(sourceFolder))
            {
                string filename = Path.GetFileName(file);
                DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Copying '{0}' to '{1}'", filename, targetFolder);
                File.Copy(file, Path.Combine(targetFolder, filename), true);
            }
            if (recursive)
            {
                foreach (string subFolder in Directory.GetDirectories(sourceFolder))
                {
                    string folderName = new DirectoryInfo(subFolder).Name;
                    string destFolder = Path.Combine(targetFolder, folderName);
                    if (!copyFolderToFolder(subFolder, destFolder, true)) return false;
                }
            }
            return true;
        }

        public void MoveAllFilesInFolder(string fromDirectory, string toDirectory)
        {
            // Only files directly in the folder move; subfolders stay. Directory.GetFiles throws
            // when the source folder does not exist.
            var files = Directory.GetFiles(fromDirectory);
            foreach (string file in files)
            {
                string dest = Path.Combine(toDirectory, Path.GetFileName(file));
                MoveFile(file, dest);
            }
        }

        public void CopyAllFilesAndFoldersFromThisToThat(string sourceDirectory, string destDirectory)
        {
            if (!Directory.Exists(sourceDirectory)) return;

            // Merges into the destination, creating folders as needed and overwriting files with
            // the same relative path. Files already there but absent from the source are kept.
            FileSystem.CopyDirectory(sourceDirectory, destDirectory, true);
        }

        /// <summary>
        /// Leaves an existing folder cleared, and also removed when removeDirectory is true, or
        /// creates a missing one. Returns false on a failed clear or any exception.
        /// </summary>
        public bool DeleteExtractDirectory(string tempExtractionPath, bool removeDirectory)
        {
            try
            {
                //validate/create the extraction path
                if (Directory.Exists(tempExtractionPath))
                {
                    DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Clearing the extract directory '{0}'", tempExtractionPath);
                    if (!ClearDirectory(tempExtractionPath, removeDirectory)) return false;
                }
                else
                {
                    DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Creating extract directory '{0}'", tempExtractionPath);
                    Directory.CreateDirectory(tempExtractionPath);
                }
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(ex, "Exception Deleting/Creating Extraction Path");
                return false;
            }
            return true;
        }

        public void MoveFolder(string extractedBuildDir, string newBuildDir)
        {
            DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Moving '{0}' to '{1}'", extractedBuildDir, newBuildDir);
            // The target is removed entirely first, so the result holds only the source's
            // contents. The source folder is deleted after the copy.
            if (!this.ClearDirectory(newBuildDir, true))
                throw new IOException(string.Format("Unable to clear directory '{0}'", newBuildDir));
            this.CopyAllFilesAndFoldersFromThisToThat(extractedBuildDir, newBuildDir);
            this.ClearDirectory(extractedBuildDir, true);
        }

        /// <summary>
        /// Works depth first: subfolders are emptied and removed before this folder's files. A
        /// missing folder counts as success. The first file that cannot be deleted stops the walk
        /// with false and leaves the rest. A failure to remove the folder itself is only logged and
        /// still returns true.
        /// </summary>
        public bool ClearDirectory(string directoryRoot, bool removeDirectory)
        {
            if (!Directory.Exists(directoryRoot))
                return true;

            // recursively call ClearDirectory on sub folders
            foreach (string directory in Directory.GetDirectories(directoryRoot))
                if (!ClearDirectory(directory, true)) // recursively remove directories
                    return false;

            // try and remove all of the files from the current directory
            removeFileAttributes(directoryRoot);
            // Attributes were reset just above because File.Delete throws on read-only files.
            foreach (string file in Directory.GetFiles(directoryRoot))
                try { File.Delete(file); }
                catch (Exception ex)
                {
                    DefaultAppStart.Log(ex, "Error deleting file '{0}'", file);
                    return false;
                }

            if (removeDirectory)
            {
                try { Directory.Delete(directoryRoot, true); }
                catch (Exception ex)
                {
                    DefaultAppStart.Log(ex, "Error deleting directory '{0}'", directoryRoot);
                }
            }

            return true;
        }

        /// <summary>
        /// Recursively sets every file below the folder to Normal. An error on one file is logged
        /// and the rest continue, and any other failure is swallowed.
        /// </summary>
        private void removeFileAttributes(string rootDirectory)
        {
            try
            {
                if (!Directory.Exists(rootDirectory)) return;

                foreach (string dir in Directory.GetDirectories(rootDirectory))
                    removeFileAttributes(dir);

                foreach (string file in Directory.GetFiles(rootDirectory))
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                    catch (Exception ex)
                    {
                        DefaultAppStart.Log(ex, "Error setting file attributes on '{0}'", file);
                    }
                }
            }
            catch { }
        }

        public bool EnablePermissionInheritanceOnPath(IConsoleRunner consoleRunner, string path)
        {
            if (!Directory.Exists(path)) return false;
            try
            {
                DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Enabling permission inheritance on '{0}'", path);
                // icacls with /inheritance:e turns on inheritance of permissions from the parent
                // folder. The path is quoted so that spaces in it survive.
                consoleRunner.Run("icacls.exe", string.Format(@"""{0}"" /inheritance:e", path));
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(ex, "{0} occurred while trying to set inheritance", ex.GetType().Name);
                return false;
            }
            return true;
        }

        public bool ExtractZipFileToTemporaryExtractionPath(string tempExtractionPath, string updateZipFile)
        {
            try
            {
                DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Unzipping '{0}' to '{1}'", updateZipFile, tempExtractionPath);
                // ExtractToDirectory throws if an entry would overwrite an existing file, which is
                // why the extraction folder is emptied beforehand. Attributes are reset so
                // extracted read-only files can be deleted later.
                ZipFile.ExtractToDirectory(updateZipFile, tempExtractionPath);
                removeFileAttributes(tempExtractionPath);
                return true;
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(ex, "Exception unzipping file");
                return false;
            }
            finally
            {
                // The archive is deleted after success and failure alike. A failed delete is
                // ignored.
                try { File.Delete(updateZipFile); }
                catch { }
            }
        }

        public void CleanUpdateDirectory(string updateZipFile, string folder)
        {
            if (Directory.Exists(folder))
            {
                try
                {
                    removeFileAttributes(folder);

                    // remove sub directories...
                    foreach (string dir in Directory.GetDirectories(folder))
                    {
                        // If a subfolder cannot be cleared, the whole cleanup stops and no files
                        // are deleted.
                        if (!ClearDirectory(dir, true))
                            return;
                    }

                    // remove any files except the zip archive
                    foreach (string filePath in Directory.GetFiles(folder))
                    {
                        // Plain string equality works because the zip path came from
                        // Directory.GetFiles on the same folder, so it has the same form as the
                        // paths listed here.
                        if (!updateZipFile.Equals(filePath))
                        {
                            removeFileAttributes(filePath);
                            DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Deleting '{0}'", filePath);
                            File.Delete(filePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DefaultAppStart.Log(ex, "Exception clearing extra files from NewUpdate path");
                }
            }
        }

        public void MoveFile(string from, string to)
        {
            DefaultAppStart.Log(System.Diagnostics.EventLogEntryType.Information, "Moving '{0}' to '{1}'", from, to);
            // Creates the destination's folder first. File.Move still throws if the target file
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to);
        }

        public IEnumerable<string> DirectoryGetFiles(string directory, string searchPattern)
        {
            // A missing folder yields an empty list instead of an exception.
            if (Directory.Exists(directory))
                return Directory.GetFiles(directory, searchPattern);
            return new List<string>();
        }

        public IEnumerable<string> GetDirectories(string directory, string serachPattern)
        {
            if (Directory.Exists(directory))
                return Directory.GetDirectories(directory, serachPattern).Select(d => new DirectoryInfo(d).FullName);
            return new List<string>();
        }

        public bool DirectoryExists(string directory)
        {
            return Directory.Exists(directory);
        }
    }
}
