/*
 * Deletes the local data folder before the server starts when a reset is requested. The registry
 * flag ResetOnNextStartUp takes priority and is not cleared here. Otherwise each removable drive
 * is checked for either reset file name. The first drive holding one triggers the delete and ends
 * the search. Teardown does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Calrevel.Registry;
using Calrevel.Sys;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator
{
   public class UsbDataResetEnvironmentConfigurator : IEnvironmentConfigurator
   {
      //check for flag on USB drive and remove local ixrinix data if the file is found

      private readonly IFileIO _fileIo;
      private readonly IZallaVexRegistry _zallaVexRegistry;

      private readonly string _dataFolder;
      private readonly string _resetFilename;
      private readonly string _resetDevFilename;

      public UsbDataResetEnvironmentConfigurator(IFileIO fileIo,
                                                 IZallaVexRegistry zallaVexRegistry,
                                                 string dataFolder, string resetFilename, string resetDevFilename)
      {
         _fileIo = fileIo;
         _zallaVexRegistry = zallaVexRegistry;

         _dataFolder = dataFolder;
         _resetFilename = resetFilename;
         _resetDevFilename = resetDevFilename;
      }

      public void SetupEnvironment()
      {
         // Exists is tested first, so a missing registry value is never read and counts as no
         // reset.
         if (_zallaVexRegistry.ResetOnNextStartUp.Exists() &&
             _zallaVexRegistry.ResetOnNextStartUp.Read())
         {
            DefaultAppStart.Log(EventLogEntryType.Information, "Registry is set to do a factory reset.");
            ClearData();
         }
         else
         {
            var drives = _fileIo.GetRemovableDrives();

            DefaultAppStart.Log(EventLogEntryType.Information, "Searching {0} drives for reset files: {1}",
                   drives.Count(), string.Join(", ", drives.Select(d => string.Format("'{0}'", d))));

            // check to see if we have reset files on any of the removable drives
            foreach (var drive in drives)
            {
               var resetFile = Path.Combine(drive, _resetFilename);
               var resetDevFile = Path.Combine(drive, _resetDevFilename);

               if (_fileIo.DoesFileExist(resetFile) || _fileIo.DoesFileExist(resetDevFile))
               {
                  DefaultAppStart.Log(EventLogEntryType.Information, "Found reset file on drive {0}", drive);
                  ClearData();

                  // Only the non-dev reset file is removed; a dev reset file stays on the drive
                  // and is found again at the next startup.
                  _fileIo.Delete(resetFile);

                  break;
               }
            }   
         }
      }

      public void TearDownEnvironment()
      {
         // nothing to do
      }

      private void ClearData()
      {
         _fileIo.DeleteFolder(_dataFolder);
      }
   }
}
