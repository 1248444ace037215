/*
 * Lists the files matching a wildcard pattern in the root folder of every removable drive that is
 * ready, and returns their full paths. Subfolders are not searched. Any exception, even one from a
 * single drive, discards everything collected so far and returns an empty list after logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.RemovableDriveRootScanner
{
    internal class DriveInfoRemovableDriveRootScanner : IRemovableDriveRootScanner
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.RemotingServer.SoftwareUpdater.PackageSource.RemovableDriveRootScanner.DriveInfoRemovableDriveRootScanner");

        public IEnumerable<string> GetAllFilesInRemovableDriveRoots(string filter)
        {
            try
            {
                var files = new List<string>();
                var driveInfos = DriveInfo.GetDrives();
                foreach (var driveInfo in driveInfos)
                {
                    // IsReady skips removable drives with no media present.
                    if (driveInfo.DriveType == DriveType.Removable && driveInfo.IsReady)
                    {
                        var driveFiles = driveInfo.RootDirectory.GetFiles(filter);
                        foreach (var driveFile in driveFiles)
                        {
                            files.Add(driveFile.FullName);
                        }
                    }
                }
                return files;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when looking for updates on USB drives.");
                return new List<string>();
            }
        }
    }
}
