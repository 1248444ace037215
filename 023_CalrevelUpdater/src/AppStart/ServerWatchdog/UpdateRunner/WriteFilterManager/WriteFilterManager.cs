/*
 * Keeps the write-filter exclusions for a fixed set of folders in step with the update.
 * UnprotectFolders adds the missing exclusions before files are written, and ProtectFolders
 * removes them afterwards. Both do nothing unless the filter is enabled and drive C is protected,
 * and both restart the computer whenever they change anything. A registry flag is set before
 * exclusions are added, so the next attempt can detect that a previous one did not take effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Calrevel.Core.Extensions;
using Calrevel.Registry;
using Calrevel.Sys;

namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.WriteFilterManager
{
    public interface IWriteFilterManager
    {
        void ProtectFolders();
        void UnprotectFolders();
    }

    public class DefaultWriteFilterManager : IWriteFilterManager
    {
        private readonly IWriteFilter _writeFilter;
        private readonly IZallaVexRegistry _registry;
        private readonly IComputerRestarter _computerRestarter;
        private readonly IEnumerable<string> _exclusions;

        public DefaultWriteFilterManager(IWriteFilter writeFilter, IZallaVexRegistry zallaVexRegistry, IComputerRestarter computerRestarter, params string[] fullFoldersToProtect)
        {
            _writeFilter = writeFilter;
            _registry = zallaVexRegistry;
            _computerRestarter = computerRestarter;
            _exclusions = ConvertFullFoldersToFormWriteFilterExpects(fullFoldersToProtect);
        }

        private IEnumerable<string> ConvertFullFoldersToFormWriteFilterExpects(IEnumerable<string> fullFolders)
        {
            List<string> newFolder = new List<string>();
            foreach (string folder in fullFolders)
                newFolder.Add(folder.ToLower().Replace(@"c:", ""));
            return newFolder;
        }

        public void ProtectFolders()
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Enabling write filter.");
            if (ShouldSkipWriteFilterActions()) return;

            // The attempted flag is cleared before exclusions are removed, so a later disable may
            // try again.
            RunWriteFilterActionWillNotReturnIfChangeIsMade(
                GetFoldersThatNeedToBeRemoved(),
                () => ClearDisableWriteFilterAttemptedFlag(),
                folder => _writeFilter.RemoveExclusion(folder));
        }

        private bool ShouldSkipWriteFilterActions()
        {
            if (_writeFilter.IsWriteFilterEnabled() && _writeFilter.IsCDriveProcted())
                return false;

            DefaultAppStart.Log(EventLogEntryType.Information, "Write filter not turned on for this system... skipping.");
            return true;
        }

        private void ClearDisableWriteFilterAttemptedFlag()
        {
            _registry.DisableWriteFilterAttempted.Write(false);
        }

        public void UnprotectFolders()
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Disabling write filter.");
            if (ShouldSkipWriteFilterActions()) return;

            RunWriteFilterActionWillNotReturnIfChangeIsMade(
                GetFoldersThatNeedToBeAdded(),
                () => ThrowExceptionIfDisableHasAlreadyBeenAttempted(),
                folder => _writeFilter.AddExclusion(folder));
        }

        private void ThrowExceptionIfDisableHasAlreadyBeenAttempted()
        {
            // For example, the first disable sets the flag and restarts. If the exclusions are
            // present after the reboot, nothing needs adding and this check is never reached. If
            // they are still missing, the flag is found set and the call throws. Only
            // ProtectFolders clears the flag, when it removes exclusions.
            if (_registry.DisableWriteFilterAttempted.Exists() && _registry.DisableWriteFilterAttempted.Read())
                throw new Exception("A write filter disable was already attempted. Now assuming that it failed and will not try again.");
            _registry.DisableWriteFilterAttempted.Write(true);
        }

        private void RunWriteFilterActionWillNotReturnIfChangeIsMade(IEnumerable<string> foldersNeedingAction, Action beforeActionTaken, Func<string, bool> actionToTakeOnEachFolder)
        {
            DefaultAppStart.Log(EventLogEntryType.Information, "Target folders: {0}", string.Join(", ", _exclusions));
            // With nothing to change there is no callback, no flag change and no restart.
            if (foldersNeedingAction.Count() == 0)
            {
                DefaultAppStart.Log(EventLogEntryType.Information, "All write filters match expected values, no action taken.");
                return;
            }

            // we have some write filter changes to make
            beforeActionTaken();

            // The callback runs before any change, so a throwing check stops all changes. The bool
            // each folder action returns is not used, and a restart follows once all folders are
            // handled.
            foreach (string folder in foldersNeedingAction)
                actionToTakeOnEachFolder(folder);

            DefaultAppStart.Log(EventLogEntryType.Information, "Restarting in order to have write filter changes take affect.");
            _computerRestarter.Restart();
        }

        private IEnumerable<string> GetFoldersThatNeedToBeRemoved()
        {
            IEnumerable<string> currentExclusions = GetCurrentExclusionsLowerCase();
            // Configured folders that the filter currently excludes, compared after lower-casing
            // both sides.
            return currentExclusions.Intersect(_exclusions);
        }

        private IEnumerable<string> GetFoldersThatNeedToBeAdded()
        {
            IEnumerable<string> currentExclusions = GetCurrentExclusionsLowerCase();
            // Configured folders not yet excluded, in configured order.
            return _exclusions.Where(d => !currentExclusions.Contains(d));
        }

        private IEnumerable<string> GetCurrentExclusionsLowerCase()
        {
            return _writeFilter.GetCurrentExclusions().Select(e => e.ToLower());
        }
    }
}
