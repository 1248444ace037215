/*
 * Offers update packages found on removable drives. IsUpdatedPackageAvaliable scans drive roots
 * for .bfw files and keeps the one with the latest creation time. It remembers that file's full
 * path in _foundFile and reports the file name as the new version. SaveUpdatedPackage depends on
 * that earlier check: it copies the remembered file into the destination folder with a .zip
 * extension. It returns null on success or a resource name on failure. _foundFile is the only
 * state linking the two calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENVAVEL.Logging;
using ConejoCore.Args;
using Calrevel.Quateza.Resources;
using Calrevel.Sys;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource
{
    public class UsbPackageSource : IPackageSource
    {
        private readonly IRemovableDriveRootScanner _removableDriveRootScanner;
        private readonly IFileIO _fileIo;
        /// <summary>
        /// Set by GetFoundFile and reset to null only when GetFoundFile fails. A later check that
        /// finds no files returns early and leaves any earlier value in place.
        /// </summary>
        private string _foundFile;
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.RemotingServer.SoftwareUpdater.PackageSource.UsbPackageSource");

        public UsbPackageSource(IRemovableDriveRootScanner removableDriveRootScanner, IFileIO fileIo)
        {
            _removableDriveRootScanner = removableDriveRootScanner;
            _fileIo = fileIo;
        }

        public IsSoftwareUpdateAvaliableArgs IsUpdatedPackageAvaliable()
        {
            var args = new IsSoftwareUpdateAvaliableArgs();
            args.IsUpdateAvaliable = false;
            var files = GetFilesFromDrives();
            if (files.Count() == 0)
                return args;

            // The reported version is just the file name, so "E:\pkg.bfw" is reported as
            // "pkg.bfw".
            string versionFoundOnUsb = GetFoundFile(files);
            if (versionFoundOnUsb != null)
            {
                args.IsUpdateAvaliable = true;
                args.NewVersion = versionFoundOnUsb;
            }

            return args;
        }

        private string GetFoundFile(IEnumerable<string> files)
        {
            try
            {
                // latest starts at DateTime.MinValue, so the first file gets picked. The strict
                // comparison means ties keep the file listed first.
                DateTime latest = DateTime.MinValue;
                foreach (var file in files)
                    if (_fileIo.GetCreationTime(file) > latest)
                    {
                        _foundFile = file;
                        latest = _fileIo.GetCreationTime(file);                        
                    }
                Log.Info("Found file for update: {0}",_foundFile);

                return Path.GetFileName(_foundFile);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when looking for updates on USB drives.");
                _foundFile = null;
                return null;
            }
        }

        private IEnumerable<string> GetFilesFromDrives()
        {
            try
            {
                Log.Debug("Looking for update files on USB");
                // A Windows "*.bfw" pattern also matches longer extensions that start with "bfw",
                // such as ".bfwx". That is why the results are filtered again below.
                var initialResults = _removableDriveRootScanner.GetAllFilesInRemovableDriveRoots("*.bfw");
                var validResults = GetOnlyValidUpdatePackages(initialResults);
                Log.Debug("Found {0} file(s)",validResults.Count());
                return validResults;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error scanning drives");
                return new List<string>();
            }
        }

        private List<string> GetOnlyValidUpdatePackages(IEnumerable<string> initialResults)
        {
            var results = new List<string>();
            foreach (var result in initialResults)
                if(result.EndsWith(".bfw"))
                    results.Add(result);
            return results;
        }

        public string SaveUpdatedPackage(string destination)
        {
            // No check has picked a file yet, so there is nothing to copy.
            if (_foundFile == null)
                return ResourceName.GetPropertyName(() => Fix.Jalvera.Quateza.Resources.HomeResources.uploadUpdateFailed);
            try
            {
                // For example "E:\pkg.bfw" is copied to "pkg.zip" inside the destination folder.
                string zipFileName = String.Format("{0}.zip",Path.GetFileNameWithoutExtension(_foundFile));
                string fullZipFileName = Path.Combine(destination, zipFileName);
                _fileIo.Copy(_foundFile, fullZipFileName);
                return null;
            }
            catch (FileNotFoundException e)
            {
                Log.Error(e, "Error copying package");
                return ResourceName.GetPropertyName(() => Fix.Jalvera.Quateza.Resources.HomeResources.cantFindPackageError);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error copying package");
                return ResourceName.GetPropertyName(() => Fix.Jalvera.Quateza.Resources.HomeResources.updateError);
            }
        }
    }
}
