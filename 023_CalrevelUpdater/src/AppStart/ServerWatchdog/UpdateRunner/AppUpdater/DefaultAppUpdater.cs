/*
 * Applies an update package that arrives as a zip in the configured update folder. Update follows
 * a fixed sequence: pick the first archive, prepare an empty extraction folder, strip everything
 * else from the update folder, unzip, and check for a marker file. It then runs the package's
 * initial batch file, drops old builds, moves the new version folder into the build root and makes
 * it current. Finally it copies replacement files, swaps the AppStart files and runs the final
 * batch file. Early steps return false to stop. Later steps read the current build name from
 * settings after it has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Calrevel.Sys;
using Calrevel.Sys.Console;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater.FileHelper;

namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater
{
    // Inside the namespace, so IO names System.IO rather than the Calrevel.IO namespace (025).
    using IO = System.IO;

    public class DefaultAppUpdater : IAppUpdater
    {
        /// <summary>
        /// Relative folders inside a build. ReplacementFiles is mirrored onto the root of drive C.
        /// The second folder holds the new AppStart files and initial.bat.
        /// </summary>
        public const string updateReplacementFilesFolder = "ReplacementFiles";
        public const string updateReplacementForAppStartFolder = "ReplacementFilesRequiringReboot\\AppStart";

        private readonly ISettings _settings;
        private readonly IFileHelper _fileHelper;
        private readonly IFileIO _fileIo;
        private readonly IConsoleRunner _consoleRunner;

        public DefaultAppUpdater(ISettings settings, IFileHelper fileHelper, IFileIO fileIo, IConsoleRunner consoleRunner)
        {
            _settings = settings;
            _fileHelper = fileHelper;
            _fileIo = fileIo;
            _consoleRunner = consoleRunner;
        }


        /// <summary>
        /// A missing update folder yields an empty list, so it reports no update.
        /// </summary>
        public bool IsUpdateAvail()
        {
            return GetAvaliableUpdateArchives().Count() > 0;
        }

        private IEnumerable<string> GetAvaliableUpdateArchives()
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Looking in '{0}' for zip file updates.", _settings.UpdateDirectory);
            return _fileHelper.DirectoryGetFiles(_settings.UpdateDirectory, "*.zip");
        }

        public void ClearFilesFromNewUpdateFolder()
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Clearing files from update directory");
            _fileHelper.ClearDirectory(_settings.UpdateDirectory, false);
        }

        public bool Update()
        {
            string tempExtractionPath = GetTempExtractionPath();

            string updateZipFile;
            if (!GetFirstZipFileInUpdateDirectory(out updateZipFile)) return false;

            // With removeDirectory false, this empties an existing extraction folder or creates
            // it, so the unzip never meets files left from an earlier run.
            if (!_fileHelper.DeleteExtractDirectory(tempExtractionPath, false)) return false;

            //remove extra files from update directory
            _fileHelper.CleanUpdateDirectory(updateZipFile, _settings.UpdateDirectory);

            // The archive is deleted whether or not extraction succeeds, so a failing package is
            // not picked up again on the next pass.
            if (!_fileHelper.ExtractZipFileToTemporaryExtractionPath(tempExtractionPath, updateZipFile)) return false;

            if (!VerifyCorrectZipFile(tempExtractionPath)) return false;

            // run initial batch file
            RunInitialBatchFile(tempExtractionPath);

            // This runs before the move, while CurBuild still names the running build, so only
            // that build and the one about to be added remain.
            RemoveAllExistingBuildsExceptTheCurrentOne();

            if (!CopyApplicationFilesToNewDirectory(tempExtractionPath)) return false;

            _fileHelper.DeleteExtractDirectory(tempExtractionPath, true);

            // CurBuild has changed by now, so appRoot is the new build's folder. If the package
            // had no version folder, appRoot is still the old build's folder.
            string appRoot = GetAppRootFolder();
            CopyReplacementFiles(appRoot);
            ReplaceAppUpdater(appRoot, _settings.AppStartDirectory);

            // run final batch file
            RunFinalBatchFile(_settings.AppStartDirectory);

            return true;
        }

        /// <summary>
        /// The package is rejected unless a file with this fixed name sits at the top of the
        /// extracted tree.
        /// </summary>
        private bool VerifyCorrectZipFile(string tempExtractionPath)
        {
            if (_fileIo.DoesFileExist(IO.Path.Combine(tempExtractionPath, "ixrinix2")))
                return true;

            DefaultAppStart.Log(EventLogEntryType.Error, "Wrong zip file uploaded");
            return false;
        }

        private string GetAppRootFolder()
        {
            string appRoot = IO.Path.Combine(_settings.BuildRoot, _settings.CurBuild);
            DefaultAppStart.Log(EventLogEntryType.Information, "AppRoot folder: '{0}'", appRoot);
            return appRoot;
        }

        private string GetTempExtractionPath()
        {
            // The system's temp folder: a drive-letter path such as C:\Temp names no folder on
            // a host without drives.
            string tempExtractionPath = IO.Path.Combine(IO.Path.GetTempPath(), "X");
            DefaultAppStart.Log(EventLogEntryType.Information, "Temp Extraction Path set to: {0}", tempExtractionPath);
            return tempExtractionPath;
        }

        private bool GetFirstZipFileInUpdateDirectory(out string file)
        {
            // Takes the first archive in the order the file system lists them.
            // CleanUpdateDirectory then deletes any other archives in the same update.
            file = GetAvaliableUpdateArchives().FirstOrDefault();

            if (file == null)
            {
                DefaultAppStart.Log(EventLogEntryType.Information, "No updates found.");
                return false;
            }
            DefaultAppStart.Log(EventLogEntryType.Information, "Found '{0}'", file);
            return true;
        }

        private void RunInitialBatchFile(string tempExtractionPath)
        {
            string newVersionFolder = GetExtractedVersionFolder(tempExtractionPath);
            // Runs from inside the extracted package before any installed file is touched, for
            // example
            // <extract>\<UpdateRoot>\Version7\ReplacementFilesRequiringReboot\AppStart\initial.bat.
            string pathToInitialBatFiles = IO.Path.Combine(newVersionFolder, updateReplacementForAppStartFolder);
            RunBat(pathToInitialBatFiles, "initial");
        }

        private void RunFinalBatchFile(string appStartDirectory)
        {
            RunBat(appStartDirectory, "final");
        }

        /// <summary>
        /// Builds &lt;folder&gt;\&lt;name&gt;.bat, runs it and logs its output. Any exception from
        /// running it is logged and dropped, so it never stops the update.
        /// </summary>
        private void RunBat(string folder, string filenameNoExt)
        {
            try
            {
                string batPath = IO.Path.Combine(folder, String.Format("{0}.bat", filenameNoExt));
                DefaultAppStart.Log(EventLogEntryType.Information, "Running {0} batch file", filenameNoExt);
                string output = _consoleRunner.Run(batPath);
                DefaultAppStart.Log(EventLogEntryType.Information, output);
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(ex, "Error running {0} batch file.", filenameNoExt);
            }
        }

        private void CopyReplacementFiles(string appRoot)
        {
            string replacementFolder = IO.Path.Combine(appRoot, updateReplacementFilesFolder);
            DefaultAppStart.Log(EventLogEntryType.Information, "Searching for replacement files in '{0}'", replacementFolder);
            _fileHelper.CopyAllFilesAndFoldersFromThisToThat(replacementFolder, @"c:\");
        }

        private bool CopyApplicationFilesToNewDirectory(string tempExtractionPath)
        {
            string sourcePathOfAppFiles = GetExtractedVersionFolder(tempExtractionPath);
            DefaultAppStart.Log(EventLogEntryType.Information, "Copying application files to new directory. Source: {0}", sourcePathOfAppFiles);
            // A package with no version folder is not an error. The update continues with the
            // current build and applies only the replacement and AppStart files.
            if (sourcePathOfAppFiles == null || !_fileHelper.DirectoryExists(sourcePathOfAppFiles))
            {
                DefaultAppStart.Log(EventLogEntryType.Information, "New application files directory does not exist.");
                return true;
            }

            // Kept so that any failure below restores and saves the previous build name, leaving
            // the running build current.
            string previousBuild = _settings.CurBuild;
            try
            {
                string newBuild = GetExtractedVersionNumber(tempExtractionPath);
                DefaultAppStart.Log(EventLogEntryType.Information, "New Build '{0}' found.", newBuild);
                string newBuildDir = IO.Path.Combine(_settings.BuildRoot, newBuild);
                DefaultAppStart.Log(EventLogEntryType.Information, "New Build Folder: '{0}'", newBuildDir);
                // MoveFolder clears the target first, so a version whose name equals the current
                // build replaces that build's folder in place.
                _fileHelper.MoveFolder(sourcePathOfAppFiles, newBuildDir);

                _fileHelper.EnablePermissionInheritanceOnPath(_consoleRunner, newBuildDir);

                RemovePreviousVersion(previousBuild, newBuild);

                DefaultAppStart.Log(EventLogEntryType.Information, "Setting Current Build from '{0}' to '{1}'", _settings.CurBuild, newBuild);
                // Saved only after the files are in place. For example, moving from Version6 to
                // Version7 sets CurBuild to "Version7" and persists it.
                _settings.CurBuild = newBuild;
                _settings.Save();
            }
            catch (Exception ex)
            {
                _settings.CurBuild = previousBuild;
                _settings.Save();
                DefaultAppStart.Log(ex, "Error Copying Zip Files to Extract Directory");
                return false;
            }
            return true;
        }

        private string GetExtractedVersionFolder(string tempExtractionPath)
        {
            // The extracted tree is <extract>\<UpdateRoot>\Version*. The first matching directory
            // is the new build, and its folder name becomes the build name. Returns null when
            // nothing matches or the folder is missing.
            string sourceBuildRootFolder = IO.Path.Combine(tempExtractionPath, _settings.UpdateRoot);
            return GetAllVersionsInFolder(sourceBuildRootFolder).FirstOrDefault();
        }

        private IEnumerable<string> GetAllVersionsInFolder(string folder)
        {
            return _fileHelper.GetDirectories(folder, "Version*");
        }

        private string GetExtractedVersionNumber(string tempExtractionPath)
        {
            string sourcePath = GetExtractedVersionFolder(tempExtractionPath);
            if (sourcePath == null) return null;

            return IO.Path.GetFileName(sourcePath);
        }

        private void RemovePreviousVersion(string oldBuild, string newBuild)
        {
            // Compared without regard to case. When the names match, the old folder is the one
            // just filled with the new build, so it must not be deleted.
            if (String.Compare(oldBuild, newBuild, true) == 0) return;

            string oldBuildDir = IO.Path.Combine(_settings.BuildRoot, oldBuild);
            if (!_fileHelper.ClearDirectory(oldBuildDir, true))
                DefaultAppStart.Log(EventLogEntryType.Information, "Failed to remove previous version");
        }

        private void RemoveAllExistingBuildsExceptTheCurrentOne()
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Removing all existing builds except the current one ({0})", _settings.CurBuild);
            IEnumerable<string> folders = GetAllVersionsInFolder(_settings.BuildRoot);

            DefaultAppStart.Log(EventLogEntryType.Information, "Found {0} existing builds", folders.Count());
            foreach (string folder in folders)
            {
                // Compares the folder name to CurBuild exactly, with case. Every other Version*
                // folder under the build root is deleted.
                if (IO.Path.GetFileName(folder) != _settings.CurBuild)
                    _fileHelper.ClearDirectory(folder, true);
            }
        }

        /// <summary>
        /// Each step moves only top-level files. The current AppStart files are parked in Old,
        /// which is emptied but kept. The new files come from the new build's
        /// ReplacementFilesRequiringReboot\AppStart folder.
        /// </summary>
        private void ReplaceAppUpdater(string appRoot, string appStartFolder)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Replacing AppUpdater");
            string replacementFilesRequiringRebootFolder = IO.Path.Combine(appRoot, updateReplacementForAppStartFolder);

            //backup the old AppUpdater in case we need to revert
            string oldUpdaterFolder = IO.Path.Combine(appStartFolder, @"Old");
            _fileHelper.ClearDirectory(oldUpdaterFolder, false);
            _fileHelper.MoveAllFilesInFolder(appStartFolder, oldUpdaterFolder);

            //populate the AppUpdater folder with new update files
            _fileHelper.MoveAllFilesInFolder(replacementFilesRequiringRebootFolder, appStartFolder);

            //make sure we didn't overwrite the xml file
            try
            {
                string xmlFileName = "AppStart.xml";
                // Moves AppStart.xml back from Old so the installed settings file survives the
                // swap. A failure here is only logged as a warning.
                _fileHelper.MoveFile(IO.Path.Combine(oldUpdaterFolder, xmlFileName), IO.Path.Combine(appStartFolder, xmlFileName));
            }
            catch (Exception ex)
            {
                DefaultAppStart.Log(EventLogEntryType.Warning, "Error moving xml file back. {0}", ex);
            }
        }
    }
}
