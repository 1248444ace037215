/*
 * Keeps a config file and a certificate file in a fixed folder on C: identical to the copies
 * shipped in the package folder. The setup manager calls DoesTaskNeedToRun, then
 * DisableWriteFilter, then, after any restart, RunTask and EnableWriteFilter. Rather than turning
 * the write filter off, this task adds a filter exclusion for the target folder before copying and
 * removes it afterwards.
 */
using FENVAVEL.Lang;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calrevel.Sys;
using Calrevel.Updater.AppStart;

namespace Calrevel.Updater.SystemSetupManager.Task
{
    class ConfigureRabbitMqTask : ITask
    {
        readonly IFileComparer _fileComparer;
        readonly IFileIO _fileIO;
        readonly string _folder;

        void Log(string formattedString, params object[] args)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
        }

        readonly string _configFile = "rabbitmq.config";
        readonly string _certFile = "ixrinix.pem";
        /// <summary>
        /// Path without a drive letter. GetTargetFile prefixes "C:" for copying, while the
        /// exclusion calls and lookup use this string as is against the C: volume.
        /// </summary>
        readonly string _targetFolder = @"\Users\Phoenix\AppData\Roaming\RabbitMQ";

        public ConfigureRabbitMqTask(IFileComparer fileComparer, IFileIO fileIO, string folder)
        {
            _fileComparer = fileComparer;
            _fileIO = fileIO;
            _folder = folder;
        }

        /// <summary>
        /// Both packaged files must exist, or the task is skipped. Then it runs if either target
        /// differs; with BytewiseFileComparer a missing target counts as different.
        /// </summary>
        public bool DoesTaskNeedToRun()
        {
            var givenConfigFile = GetGivenConfigFile();
            var givenCertFile = GetGivenCertFile();
            if (!_fileIO.DoesFileExist(givenConfigFile))
            {
                Log("{0} missing, can't run", _configFile);
                return false;
            }
            if (!_fileIO.DoesFileExist(givenCertFile))
            {
                Log("{0} missing, can't run", _certFile);
                return false;
            }
            var targetConfigFile = GetTargetConfigFile();
            var targetCertFile = GetTargetCertFile();
            if (!_fileComparer.AreFilesSame(givenConfigFile, targetConfigFile))
            {
                Log("{0} don't match, running...", _configFile);
                return true;
            }
            if (!_fileComparer.AreFilesSame(givenCertFile, targetCertFile))
            {
                Log("{0} don't match, running...", _certFile);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless the filter is enabled and C: is protected, and nothing when the
        /// folder is already excluded. Otherwise it adds the exclusion, which PowershellWriteFilter
        /// records as a pending change, so the manager restarts before RunTask.
        /// </summary>
        public void DisableWriteFilter(IWriteFilter writeFilter)
        {
            if (!writeFilter.IsWriteFilterEnabled() || !writeFilter.IsCDriveProcted())
            {
                Log("Write filter is not enabled, no changes needed.");
                return;
            }
            if (DoesWriteFilterExclusionsContainTargetFolder(writeFilter))
            {
                Log("Rabbit Folder is already excluded, no changes needed.");
                return;
            }
            Log("Adding write filter exclusion for Rabbit folder");
            writeFilter.AddExclusion(_targetFolder);
        }

        /// <summary>
        /// Overwrites both targets with the packaged files, config first, then certificate.
        /// </summary>
        public void RunTask()
        {
            Log("Copying new {0} file", _configFile);
            _fileIO.Copy(GetGivenConfigFile(), GetTargetConfigFile());
            Log("Copying new {0} file", _certFile);
            _fileIO.Copy(GetGivenCertFile(), GetTargetCertFile());
        }

        /// <summary>
        /// Undoes DisableWriteFilter by removing the exclusion only when it is listed; otherwise
        /// nothing changes.
        /// </summary>
        public void EnableWriteFilter(IWriteFilter writeFilter)
        {
            if (!DoesWriteFilterExclusionsContainTargetFolder(writeFilter))
            {
                Log("Rabbit folder is already protected. No action needed.");
                return;
            }
            Log("Removing Rabbit folder from exclusions");
            writeFilter.RemoveExclusion(_targetFolder);
        }

        bool DoesWriteFilterExclusionsContainTargetFolder(IWriteFilter writeFilter)
        {
            // Exact, case-sensitive match against each line of the current exclusion list.
            return writeFilter.GetCurrentExclusions().Contains(_targetFolder);
        }

        private string GetWithFolder(string file)
        {
            return Path.Combine(_folder, file);
        }

        private string GetTargetFile(string file)
        {
            // Built by formatting because the folder begins with a backslash; Path.Combine returns
            // such a rooted second part unchanged and would drop the drive.
            return string.Format(@"C:{0}\{1}", _targetFolder, file);
        }
        
        private string GetTargetCertFile()
        {
            return GetTargetFile(_certFile);
        }

        private string GetTargetConfigFile()
        {
            return GetTargetFile(_configFile);
        }

        private string GetGivenCertFile()
        {
            return GetWithFolder(_certFile);
        }

        private string GetGivenConfigFile()
        {
            return GetWithFolder(_configFile);
        }
    }
}
