/*
 * Groups the file-system operations used for update handling. These cover zip extraction to a
 * temporary path, clearing and deleting directories, copying and moving files and folders,
 * enabling permission inheritance through a console runner, and listing files or directories.
 */
using System.Collections.Generic;
using Calrevel.Sys.Console;

namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater
{
    public interface IFileHelper
    {
        void CleanUpdateDirectory(string updateZipFile, string folder);
        bool ClearDirectory(string directoryRoot, bool removeDirectory);
        void CopyAllFilesAndFoldersFromThisToThat(string sourceDirectory, string destDirectory);
        bool DeleteExtractDirectory(string tempExtractionPath, bool removeDirectory);
        /// <summary>
        /// Takes the console runner as an argument rather than holding one.
        /// </summary>
        bool EnablePermissionInheritanceOnPath(IConsoleRunner consoleRunner, string path);
        bool ExtractZipFileToTemporaryExtractionPath(string tempExtractionPath, string updateZipFile);
        void MoveAllFilesInFolder(string fromDirectory, string toDirectory);
        void MoveFolder(string extractedBuildDir, string newBuildDir);
        void MoveFile(string from, string to);
        IEnumerable<string> DirectoryGetFiles(string directory, string searchPattern);
        IEnumerable<string> GetDirectories(string directory, string serachPattern);
        bool DirectoryExists(string directory);
    }
}
