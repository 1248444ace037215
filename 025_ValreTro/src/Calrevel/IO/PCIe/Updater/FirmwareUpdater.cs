/*
 * Programs, verifies and erases a PCIe board's firmware regions (main and backup flash, CPLD, USB
 * controller, network MAC and logo image), using a Versions.xml map and binary files from the
 * folder the HAL supplies. The asynchronous entry points pack a WorkerState with target flags and
 * hand it to one shared BackgroundWorker, while ProgramSystem runs the same sequence on the
 * calling thread. Each target worker gets the board listing from the version map and opens the
 * binary file as a stream. It compares each block with flash through DataIO read packets and
 * rewrites mismatches by erasing, writing and verifying again. The workers record reboot or
 * power-off needs in the shared state, and the completion handler turns those flags into
 * ProgrammingComplete or EraseComplete events. Interrupts are shut down before any target runs and
 * are restarted at the end only when no reboot is pending.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FENVAVEL.Logging;
using Calrevel.IO.Packets;
using Calrevel.IO.Packets.Ubi;

namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Class used to manage firmware updates on a PCIe device
    /// </summary>
    public class FirmwareUpdater
    {
        /// <summary>
        /// Supplies the firmware binary folder, the CPLD permission flag, and every delay and poll
        /// count used for flash reads, writes and erases and for CPLD and USB writes.
        /// </summary>
        private readonly IFirmwareUpdateInfoProvider hal;
        /// <summary>
        /// One worker serves every asynchronous request, so at most one enqueued operation runs at
        /// a time.
        /// </summary>
        private readonly BackgroundWorker worker;

        /// <summary>
        /// Occurs when a firmware programming operation completes for this HAL, event args remain in event scope, and contain the UnitSN from which the event was triggered.
        /// </summary>
        public event UpdaterOperationCompletedHandler ProgrammingComplete;

        /// <summary>
        /// Occurs when a firmware erase operation completes for this HAL, event args remain in event scope, and contain the UnitSN from which the event was triggered.
        /// </summary>
        public event UpdaterOperationCompletedHandler EraseComplete;

        /// <summary>
        /// True only while an enqueued operation is running on the background worker; enqueueWork
        /// rejects new requests with Busy in that state.
        /// </summary>
        public bool FlashOperationInProgress { get { return worker != null && worker.IsBusy; } }

        /// <summary>
        /// Creates a new PCI Interface Firmware Updater
        /// </summary>
        /// <param name="hal">HAL instance used by firmware updater to request firmware update information</param>
        public FirmwareUpdater(IFirmwareUpdateInfoProvider hal)
        {
            this.hal = hal;
            this.worker = new BackgroundWorker();
            // The handlers are attached before any request can call RunWorkerAsync, so every
            // enqueued run reports through worker_RunWorkerCompleted.
            this.worker.DoWork += worker_DoWork;
            this.worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Programs the system asynchronously
        /// </summary>
        /// <param name="pci">PCI interface to update</param>
        /// <param name="forceUpdate">update all updatable components even if versions match</param>
        /// <returns>Task representing update, which will status code, and identify if a reboot or power-off is required.  Status code will be Busy if an update is already in progress.</returns>
        public Task<UpdaterOperationResult> ProgramSystemAsync(UbiPCIInterface pci, bool forceUpdate)
        {
            UpdaterOperationResult retval;

            UpdateResult programResult = UpdateResult.Busy;

            if (programResult != UpdateResult.Success)
            {
                retval = new UpdaterOperationResult { Result = programResult };
                return Task.FromResult(retval);
            }

            var tcs = new TaskCompletionSource<UpdaterOperationResult>();

            UpdaterOperationCompletedHandler taskCompletionHandler = (sender, args) =>
            {
                UpdaterOperationResult result = new UpdaterOperationResult {Result = UpdateResult.Success};

                // Power-off is tested before reboot, so it takes precedence when both flags are
                // set, the same order ProgramSystem uses.
                if (args.IsPowerOffRequired)
                {
                    result.RebootRequirement = RebootRequirement.PowerOff;
                }
                else if (args.IsRebootRequired)
                {
                    result.RebootRequirement = RebootRequirement.Reboot;
                }
                else
                {
                    result.RebootRequirement = RebootRequirement.None;
                }

                tcs.TrySetResult(result);
            };

            this.ProgrammingComplete += taskCompletionHandler;

            return tcs.Task;
        }

        /// <summary>
        /// Programs the system in a blocking delegate
        /// </summary>
        /// <param name="pci">PCI interface to update</param>
        /// <param name="forceUpdate">update all updatable components even if versions match</param>
        /// <returns>Result indicating status and how to reboot if applicable</returns>
        public UpdaterOperationResult ProgramSystem(UbiPCIInterface pci, bool forceUpdate)
        {
            // Result starts as Success with no restart, and nothing below changes Result; only the
            // restart flags the workers leave in the state can raise RebootRequirement.
            UpdaterOperationResult result = new UpdaterOperationResult {Result = UpdateResult.Success, RebootRequirement = RebootRequirement.None};

            // Four targets are combined in one pass, while Network and BackupFlash are left out,
            // so no MAC address is needed. doUpdateFirmware runs the flags in its own fixed order,
            // not the order written here.
            WorkerState state = new WorkerState {PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.MainFlash | UpdateTarget.CPLD | UpdateTarget.USB | UpdateTarget.Logo};
            // Runs on the caller's thread and blocks until every selected worker returns,
            // including any retry loops inside them.
            doUpdateFirmware(ref state);

            // Power-off is checked first, so when a flash write set RebootRequired and the CPLD
            // worker set ShutdownRequired, the caller is told to power off.
            if (state.ShutdownRequired)
            {
                result.RebootRequirement = RebootRequirement.PowerOff;
            }
            else if (state.RebootRequired)
            {
                result.RebootRequirement = RebootRequirement.Reboot;
            }
            return result;
        }

        /// <summary>
        /// Asynchronously programs the Backup Flash with the current binary file.  The backup flash will not be programmed if the flash comparison indicates the product is already programmed.
        /// </summary>
        /// <param name="pci">PCI interface to program</param>
        /// <param name="forceUpdate">update even if backup flash appears to already be updated</param>
        /// <returns>UpdateResult indicating Success if the programming operation succcessfully started</returns>
        public UpdateResult ProgramBackupFlash(UbiPCIInterface pci, bool forceUpdate)
        {
            WorkerState state = new WorkerState { PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.BackupFlash };
            // The returned value only says whether the worker started; the programming outcome and
            // restart needs arrive later through ProgrammingComplete.
            return enqueueWork(state);
        }

        /// <summary>
        /// Asynchronously programs the main flash CPLD with the current binary file.  The CPLD will not be programmed if the flash comparison indicates the product is already programmed.
        /// </summary>
        /// <param name="pci">PCI interface to program</param>
        /// <param name="forceUpdate">update CPLD even if version appears to already be updated.</param>
        /// <returns>UpdateResult indicating Success if the programming operation succcessfully started</returns>
        public UpdateResult ProgramCPLD(UbiPCIInterface pci, bool forceUpdate)
        {
            WorkerState state = new WorkerState { PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.CPLD };
            // The worker still runs the CPLD step only when IsNewerCpldUpdateAvailable reports a
            // strictly newer revision or build, so forceUpdate cannot make an equal or older CPLD
            // image be written.
            return enqueueWork(state);
        }

        /// <summary>
        /// Asynchronously programs the system's USB microcontroller with the current binary file.
        /// </summary>
        /// <param name="pci">PCI interface to program</param>
        /// <param name="forceUpdate">update regardless of USB microcontroller version</param>
        /// <returns>UpdateResult indicating Success if the programming operation succcessfully started</returns>
        public UpdateResult ProgramUSB(UbiPCIInterface pci, bool forceUpdate)
        {
            // A USB run that gets past the version and file checks sets RebootRequired unless a
            // power-off is already pending, even when the follow-up packets fail.
            WorkerState state = new WorkerState { PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.USB };
            return enqueueWork(state);
        }

        /// <summary>
        /// Updates the logo image for a device
        /// </summary>
        /// <param name="pci">PCI interface to program</param>
        /// <param name="forceUpdate">update regardless of Logo version</param>
        /// <returns>UpdateResult indicating Success if the programming operation succcessfully started</returns>
        public UpdateResult ProgramLogo(UbiPCIInterface pci, bool forceUpdate)
        {
            // A logo-only run never sets a restart flag, so its completion event reports no reboot
            // or power-off.
            WorkerState state = new WorkerState { PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.Logo };
            return enqueueWork(state);
        }

        /// <summary>
        /// Updates the MAC address on each network device installed into the system
        /// </summary>
        /// <param name="pci">interface to program MAC addresses on</param>
        /// <param name="macAddress">mac address to program</param>
        /// <param name="forceUpdate">update MAC address even if its currently the same as the input address</param>
        /// <returns>operation result</returns>
        public UpdateResult ProgramNetwork(UbiPCIInterface pci, byte[] macAddress, bool forceUpdate)
        {
            // The address must be exactly six bytes; null or any other length is rejected before
            // the worker starts, and NetworkUpdateWorker checks the same rule again.
            if (macAddress == null || macAddress.Length != 6)
            {
                return UpdateResult.MissingMacAddress;
            }

            WorkerState state = new WorkerState { PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.Network, NetworkMacAddress = macAddress };
            return enqueueWork(state);
        }

        /// <summary>
        /// Asynchronously programs the main flash of the DSP with the current binary file.  The flash will not be programmed if the flash comparison indicates the product is already programmed.
        /// </summary>
        /// <param name="pci">PCI interface to program</param>
        /// <param name="forceUpdate">update firmware even if version numbers match</param>
        /// <returns>UpdateResult indicating Success if the programming operation succcessfully started</returns>
        public UpdateResult ProgramFlash(UbiPCIInterface pci, bool forceUpdate)
        {
            // Any main-flash block actually written sets RebootRequired; blocks that verify are
            // skipped and leave the flag unchanged.
            WorkerState state = new WorkerState { PciInterface = pci, ForceUpdate = forceUpdate, Target = UpdateTarget.MainFlash };
            return enqueueWork(state);
        }

        /// <summary>
        /// Asynchronously erases the Main Flash for all PCIe DSPs compiled for.  The flash will be erased regardless of the flash comparison indicating flash is already blank.
        /// </summary>
        /// <param name="pci">PCI interface to erase</param>
        /// <param name="forceUpdate">erase even if versions match</param>
        /// <returns>UpdateResult indicating Success if the erase operation succcessfully started</returns>
        public UpdateResult EraseFlash(UbiPCIInterface pci, bool forceUpdate)
        {
            // EraseOnly makes MainFlashUpdateWorker erase each main-flash block instead of
            // verifying and writing it, and makes the completion handler raise EraseComplete
            // rather than ProgrammingComplete.
            WorkerState state = new WorkerState { PciInterface = pci, EraseOnly = true, ForceUpdate = forceUpdate, Target = UpdateTarget.MainFlash };
            return enqueueWork(state);
        }

        /// <summary>
        /// Every asynchronous request passes through here. A running worker yields Busy, a missing
        /// state or interface yields NoChannelToUpdate, and otherwise the state goes to
        /// worker_DoWork and Success means only that the work started.
        /// </summary>
        protected UpdateResult enqueueWork(WorkerState state)
        {
            // The busy check must come first, because BackgroundWorker.RunWorkerAsync throws
            // InvalidOperationException when the worker is already running.
            if (worker.IsBusy)
            {
                TraceQueue.TraceOld("Updater is Busy, can't perform new actions until done ", TracingLevel.Critical, this);
                return UpdateResult.Busy;
            }

            if (state == null || state.PciInterface == null)
            {
                TraceQueue.TraceOld("No channels to update", TracingLevel.Error, this);
                return UpdateResult.NoChannelToUpdate;
            }

            worker.RunWorkerAsync(state);
            return UpdateResult.Success;
        }

        private FlashVersionMap GetVersionMap()
        {
            // Versions.xml is expected directly inside the HAL's binary folder; when it is absent,
            // null is returned and every caller treats that as nothing to update.
            string versionFilePath = Path.Combine(hal.GetFirmwareBinaryPath(), "Versions.xml");

            if (File.Exists(versionFilePath))
            {
                return new FlashVersionMap(versionFilePath);
            }

            return null;
        }

        /// <summary>
        /// Compares revision first and build only when the revisions are equal. Binary 3.5 against
        /// board 3.4, or binary 4.0 against board 3.9, counts as newer, while 3.4 against 3.5 does
        /// not. Returns false when CPLD updates are disallowed, the map or its module is missing,
        /// or the board cannot be queried.
        /// </summary>
        private bool IsNewerCpldUpdateAvailable(UbiPCIInterface pci)
        {
            if (!hal.IsFirmwareCPLDUpdateAllowed)
            {
                return false;
            }

            FlashVersionMap ubiVersionMap = GetVersionMap();

            if (ubiVersionMap != null && ubiVersionMap.UbiBoard != null && ubiVersionMap.UbiBoard.Module != null)
            {
                FlashVersionItem binaryItem = ubiVersionMap.UbiBoard.Module;
                FlashVersionItem channelItem = FlashVersionMap.QuerySystem(pci);

                if (channelItem != null && (binaryItem.CPLDRevision > channelItem.CPLDRevision || (binaryItem.CPLDRevision == channelItem.CPLDRevision && binaryItem.CPLDBuild > channelItem.CPLDBuild)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the whole board listing when something should be written, or null when nothing
        /// should be. When includeMatchingVersions is true (the workers pass ForceUpdate), the
        /// listing is returned without asking the board. Otherwise the board's versions are read
        /// and compared for the requested targets.
        /// </summary>
        private FlashModuleListing GetUpdatesAvailable(UbiPCIInterface pci, bool includeMatchingVersions = false, UpdateTarget updateTypes = UpdateTarget.MainFlash)
        {
            if (pci == null)
            {
                return null;
            }

            if (!hal.IsFirmwareCPLDUpdateAllowed)
            {
                // Clearing the CPLD bit keeps a disallowed CPLD from counting as a version
                // mismatch in the comparison below.
                updateTypes &= ~UpdateTarget.CPLD;
            }

            FlashVersionMap ubiVersionMap = GetVersionMap();

            // A missing map, board entry or module all mean nothing can be updated, before the
            // board is queried at all.
            if (ubiVersionMap == null || ubiVersionMap.UbiBoard == null || ubiVersionMap.UbiBoard.Module == null)
            {
                return null;
            }

            if (includeMatchingVersions)
            {
                return ubiVersionMap.UbiBoard;
            }

            FlashVersionItem binaryItem = ubiVersionMap.UbiBoard.Module;
            FlashVersionItem channelItem = FlashVersionMap.QuerySystem(pci);

            if (channelItem == null)
            {
                TraceQueue.TraceOld("Failed to query system version map.  Returning no updates available...", TracingLevel.Error, this);
                return null;
            }


            // When the board matches the binary for every target flag left in updateTypes, no
            // listing is returned and the worker calling this skips its target entirely.
            if (FlashVersionItem.VersionsMatch(channelItem, binaryItem, updateTypes, true))
            {
                return null;
            }

            return ubiVersionMap.UbiBoard;
        }

        /// <summary>
        /// True when GetUpdatesAvailable yields a listing with a module. Passing
        /// includeMatchingVersions true reduces this to a check that Versions.xml exists and names
        /// a module.
        /// </summary>
        public bool IsUpdateAvailable(UbiPCIInterface pci, bool includeMatchingVersions = false, UpdateTarget updateTypes = UpdateTarget.MainFlash)
        {
            FlashModuleListing listing = GetUpdatesAvailable(pci, includeMatchingVersions, updateTypes);

            if (listing == null || listing.Module == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same sequence as worker_DoWork, run inline for ProgramSystem. The workers change the
        /// shared state object, so the caller reads their RebootRequired and ShutdownRequired flags
        /// afterwards.
        /// </summary>
        private void doUpdateFirmware(ref WorkerState state)
        {
            if (state == null || state.PciInterface == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;
            // Interrupts are stopped before any flash or CPLD traffic and restarted at the end
            // only when no reboot is pending.
            pci.ShutdownInterrupts();

            // The order matters: the CPLD step sets ShutdownRequired before the USB and Network
            // steps run, and those two set RebootRequired only when no shutdown is pending.
            if (state.Target.HasFlag(UpdateTarget.MainFlash))
            {
                MainFlashUpdateWorker(ref state);
            }

            // The CPLD step runs only when the binary carries a strictly newer CPLD revision or
            // build; ForceUpdate cannot bypass this test.
            if (state.Target.HasFlag(UpdateTarget.CPLD) && IsNewerCpldUpdateAvailable(pci))
            {
                CpldUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.USB))
            {
                UsbUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.Network))
            {
                NetworkUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.Logo))
            {
                LogoUpdateWorker(state);
            }

            if (state.Target.HasFlag(UpdateTarget.BackupFlash))
            {
                BackupFlashUpdateWorker(state);
            }

            // Interrupts stay off when any worker flagged a reboot; a failed restart is only
            // logged and does not change the state.
            if (!state.RebootRequired)
            {
                TraceQueue.TraceOld(this, TracingLevel.Verbose, "Restarting interrupts");
                if (!pci.StartupInterrupts())
                {
                    TraceQueue.TraceOld(this, TracingLevel.Error, "Failed to startup interrupts after firmware update completion");
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread with the state passed by enqueueWork. It mirrors
        /// doUpdateFirmware step for step, then stores the state in e.Result so
        /// worker_RunWorkerCompleted can read the flags.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            WorkerState state = e.Argument as WorkerState;

            if (state == null || state.PciInterface == null)
            {
                return;
            }

            // don't modify the fpga until we know that live channels are not available
            UbiPCIInterface pci = state.PciInterface;
            pci.ShutdownInterrupts();

            // The same fixed order as doUpdateFirmware applies: main flash, CPLD, USB, network,
            // logo, then backup flash.
            if (state.Target.HasFlag(UpdateTarget.MainFlash))
            {
                MainFlashUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.CPLD) && IsNewerCpldUpdateAvailable(pci))
            {
                CpldUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.USB))
            {
                UsbUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.Network))
            {
                NetworkUpdateWorker(ref state);
            }

            if (state.Target.HasFlag(UpdateTarget.Logo))
            {
                LogoUpdateWorker(state);
            }

            if (state.Target.HasFlag(UpdateTarget.BackupFlash))
            {
                BackupFlashUpdateWorker(state);
            }

            if (!state.RebootRequired)
            {
                TraceQueue.TraceOld(this, TracingLevel.Verbose, "Restarting interrupts");
                if (!pci.StartupInterrupts())
                {
                    TraceQueue.TraceOld(this, TracingLevel.Error, "Failed to startup interrupts after firmware update completion");
                }
            }

            // Without this result the completion handler would see a null state, log an error and
            // raise no event.
            e.Result = state;
            e.Cancel = false;
        }

        /// <summary>
        /// Handles MainFlash blocks for both erase and program requests. ForceUpdate is passed as
        /// includeMatchingVersions, so a forced run skips both the version comparison and the
        /// per-block verify, and rewrites every main-flash block. Any exception ends the whole
        /// target and is only logged.
        /// </summary>
        private void MainFlashUpdateWorker(ref WorkerState state)
        {
            if (state == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;

            if (pci == null)
            {
                return;
            }

            try
            {
                // Without a target argument, GetUpdatesAvailable compares only the MainFlash
                // versions.
                FlashModuleListing modules = GetUpdatesAvailable(pci, state.ForceUpdate);

                if (modules == null || modules.Module == null)
                {
                    return;
                }

                // A listed binary file that is missing ends this target with a log entry; the
                // later targets in the same run still proceed.
                if (!File.Exists(modules.BinaryFileName))
                {
                    TraceQueue.TraceOld("Missing binary file required for update: " + modules.BinaryFileName, TracingLevel.Error, this);
                    return;
                }

                using (Stream fileStream = FlashMap.GetStreamForPOFFile(modules.BinaryFileName))
                {
                    // Only blocks typed MainFlash are touched here; other block types in the same
                    // listing are left to their own workers.
                    foreach (FlashMapListing block in modules.Module.FlashBlocks)
                    {
                        if (block.Type == FlashMapListingType.MainFlash)
                        {
                            if (state.EraseOnly)
                            {
                                // The erase is retried every second until EraseBlock succeeds;
                                // there is no retry limit.
                                while (!EraseBlock(block, pci))
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                            else if (!state.ForceUpdate && VerifyBlock(fileStream, block, pci))
                            {
                                TraceQueue.TraceOld(string.Format("Skipping {0} because flash verify succeeded.", block.Name), TracingLevel.Verbose, this);
                            }
                            else // file and flash don't match
                            {
                                // WriteBlock erases, writes and verifies the block. Only a full
                                // success sets RebootRequired and leaves the loop; any failure
                                // repeats after a one-second pause with no limit.
                                while (true)
                                {
                                    if (WriteBlock(fileStream, block, pci))
                                    {
                                        state.RebootRequired = true;
                                        break;
                                    }

                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} in main flash update worker: {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as the main-flash worker, but for BackupFlash blocks and without erase-only
        /// support. The version lookup sits outside the try, so an exception there propagates out
        /// of the worker instead of being logged here.
        /// </summary>
        private void BackupFlashUpdateWorker(WorkerState state)
        {
            if (state == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;

            if (pci == null)
            {
                return;
            }

            // Only the BackupFlash versions take part in the comparison, unless ForceUpdate
            // returns the listing unconditionally.
            FlashModuleListing modules = GetUpdatesAvailable(pci, state.ForceUpdate, UpdateTarget.BackupFlash);

            if (modules == null)
            {
                return;
            }

            if (!File.Exists(modules.BinaryFileName))
            {
                TraceQueue.TraceOld("Missing binary file required for update: " + modules.BinaryFileName, TracingLevel.Error, this);
                return;
            }

            try
            {
                using (Stream fileStream = FlashMap.GetStreamForPOFFile(modules.BinaryFileName))
                {
                    foreach (FlashMapListing block in modules.Module.FlashBlocks)
                    {
                        if (block.Type == FlashMapListingType.BackupFlash)
                        {
                            // Verify before updating.  Verify will fail if no firmware is programmed.
                            if (!state.ForceUpdate && VerifyBlock(fileStream, block, pci))
                            {
                                TraceQueue.TraceOld(string.Format("Skipping {0} because flash verify succeeded.", block.Name), TracingLevel.Verbose, this);
                            }
                            else // file and flash don't match
                            {
                                while (true)
                                {
                                    // The flash lock is cleared before every write attempt and set
                                    // again only after a successful write, so a failing attempt
                                    // leaves it cleared for the next try.
                                    pci.IsFlashLocked = false;

                                    if (WriteBlock(fileStream, block, pci))
                                    {
                                        pci.IsFlashLocked = true;

                                        state.RebootRequired = true;
                                        break;
                                    }

                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld("Exception in backup flash update worker: " + ex.Message, TracingLevel.Critical, this);
            }
        }

        /// <summary>
        /// Writes the CPLD image and option bits into flash. It then sends a special-firmware
        /// packet and reads three words back until the board reports a good verify. Once the try
        /// block is reached, ShutdownRequired is set in finally even when the work is skipped or
        /// fails.
        /// </summary>
        private void CpldUpdateWorker(ref WorkerState state)
        {
            if (state == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;

            if (pci == null)
            {
                return;
            }


            // The same permission flag also gates IsNewerCpldUpdateAvailable and the CPLD bit in
            // GetUpdatesAvailable.
            if (!hal.IsFirmwareCPLDUpdateAllowed)
            {
                TraceQueue.TraceOld("Skipping CPLD update because it is disabled in DataIOSettings file", TracingLevel.Error, this);
                return;
            }

            try
            {
                FlashModuleListing modules = GetUpdatesAvailable(pci, state.ForceUpdate, UpdateTarget.CPLD);

                if (modules == null || modules.Module == null)
                {
                    return;
                }

                if (!File.Exists(modules.BinaryFileName))
                {
                    TraceQueue.TraceOld("Missing binary file required for update: " + modules.BinaryFileName, TracingLevel.Error, this);
                    return;
                }

                // The first CPLD block supplies the address used by the verify and write packets
                // below, while the loop further down may program several CPLD and option-bit
                // blocks.
                FlashMapListing cpldBlock = modules.Module.FlashBlocks.FirstOrDefault(block => block.Type == FlashMapListingType.CPLD);

                if (cpldBlock == null)
                {
                    TraceQueue.TraceOld("Failed to find CPLD update block in binary file.", TracingLevel.Error, this);
                    return;
                }

                try
                {
                    using (Stream fileStream = FlashMap.GetStreamForPOFFile(modules.BinaryFileName))
                    {
                        foreach (FlashMapListing block in modules.Module.FlashBlocks)
                        {
                            // Option-bit blocks are verified and written together with the CPLD
                            // blocks. The flash lock is cleared before each attempt and set again
                            // by the finally below, whether the loop ends normally or throws.
                            if (block.Type == FlashMapListingType.CPLD || block.Type == FlashMapListingType.OptionBits)
                            {
                                if (!state.ForceUpdate && VerifyBlock(fileStream, block, pci))
                                {
                                    TraceQueue.TraceOld(string.Format("Skipping {0} because flash verify succeeded.", block.Name), TracingLevel.Verbose, this);
                                }
                                else // file and flash don't match
                                {
                                    while (true)
                                    {
                                        pci.IsFlashLocked = false;

                                        if (WriteBlock(fileStream, block, pci))
                                        {
                                            break;
                                        }

                                        Thread.Sleep(1000);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // restore flash lock
                    pci.IsFlashLocked = true;
                }

                // StartAddress is a byte offset, and halving it gives a 16-bit word address. That
                // address is split into a low word (StartColAddr) and a high word (RowAddr): word
                // 0x12345 becomes column 0x2345 and row 0x1.
                int cpldStartAddress = cpldBlock.StartAddress / 2;
                // forceVerify marks the first pass; a good read-back on that pass means the CPLD
                // was already current, so no special write is sent.
                bool forceVerify = true;

                // Loops until a read-back shows zero in the third word; there is no retry limit. A
                // failed read or a nonzero word leads to another write and a new read. With
                // ForceUpdate the first pass skips the read and writes straight away, and the
                // second pass reads back.
                while (true)
                {
                    if (forceVerify && state.ForceUpdate)
                    {
                        // don't try to read on the first loop if we're doing a force update because we know read failures cause major problems in this scenario
                        // [VI:1902] we don't really need to verify the second time through forceVerify, because we'll do this verify before updating on every boot
                        forceVerify = false;
                    }
                    else
                    {
                        // read back 3 words starting at our CPLD location
                        DataIOPacket packet = new DataIOPacket()
                        {
                            PortID = 0x00,
                            FrameID = 0x00,
                            Type = PacketType.ImageIO,
                            Location = 102,
                            StartColAddr = (ushort)cpldStartAddress,
                            RowAddr = (ushort)(cpldStartAddress >> 16),
                            ReadFlag = DataIOReadFlag.ReadData,
                            NumOfWords = 3
                        };
                        
                        TraceQueue.TraceOld("Beginning CPLD verify...", TracingLevel.Verbose, this);

                        if (!pci.ReadDataIOPacket(packet, hal.FlashReadDelayBeforePoll, hal.FlashReadDelayBetweenPolls, hal.FlashReadPollCount))
                        {
                            TraceQueue.TraceOld("Failed to verify CPLD against flash.", TracingLevel.Error, this);
                            // A failed read clears forceVerify, so later successful reads log a
                            // completed write rather than an already-updated CPLD.
                            forceVerify = false;
                        }
                        else
                        {
                            if (0 == packet.GetData(2)) // upper word is 0x0000 for a good verify
                            {
                                string message;

                                if (forceVerify)
                                {
                                    message = "Skipping CPLD update becuase it appears to already be updated.";
                                }
                                else
                                {
                                    message = "Successfully completed CPLD write and verify";
                                }

                                TraceQueue.TraceOld(message, TracingLevel.Information, true);
                                forceVerify = false;
                                break;
                            }
                            else if (!forceVerify) // retry if we're not doing a force check
                            {
                                TraceQueue.TraceOld("Verify failed on frame.  Will retry...", TracingLevel.Error, this);
                            }

                            forceVerify = false;
                        }
                    }

                    DataIOPacket writePacket = new DataIOPacket()
                    {
                        FrameID = 0x00,
                        PortID = 0x00,
                        Type = PacketType.ImageIO,
                        Location = 102, // always the option register
                        StartColAddr = (ushort)cpldStartAddress,
                        RowAddr = (ushort)(cpldStartAddress >> 16),
                        WriteFlag = DataIOWriteFlag.WriteUbiSpecialFirmware,
                        NumOfWords = 16
                    };

                    // Words 0 and 1 are zero and words 2 to 9 carry a fixed sequence; words 10 to
                    // 15 of the 16 declared are not set here.
                    writePacket.SetData(0, 0);
                    writePacket.SetData(1, 0);
                    writePacket.SetData(2, 0xAAAA);  // 0xAAAA
                    writePacket.SetData(3, 0x2875);  // 0x2875
                    writePacket.SetData(4, 0xC23B);  // 0xC23B
                    writePacket.SetData(5, 0x0867);  // 0x0867
                    writePacket.SetData(6, 0x5309);  // 0x5309
                    writePacket.SetData(7, 0xDFA1);  // 0xDFA1
                    writePacket.SetData(8, 0xCB1A);  // 0xCB1A
                    writePacket.SetData(9, 0xAAAA);  // 0xAAAA

                    TraceQueue.TraceOld("Beginning CPLD update", TracingLevel.Verbose, this);

                    // A failed write is logged and the loop reads again after 10 ms; a successful
                    // write also loops back, so success is judged only by the read-back.
                    if (!pci.WriteDataIOPacket(writePacket, hal.CpldWriteDelayBeforePoll, hal.CpldWriteDelayBetweenPolls, hal.CpldWritePollCount))
                    {
                        TraceQueue.TraceOld("Failed to write CPLD DataIO write packet.  Will Retry...", TracingLevel.Error, this);
                        Thread.Sleep(10);
                    }
                }

            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred in CPLD update worker: {1}", ex.GetType().Name, ex.Message);
            }
            finally
            {
                // Because this is set even after an exception, the USB and Network steps later in
                // the same run leave RebootRequired unset.
                state.ShutdownRequired = true;
            }
        }

        /// <summary>
        /// Writes USB blocks into flash, then sends a payload-less special-firmware packet to
        /// locations 104 and 105 in turn. Afterwards it sets RebootRequired unless a power-off is
        /// already pending.
        /// </summary>
        private void UsbUpdateWorker(ref WorkerState state)
        {
            if (state == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;

            if (pci == null)
            {
                return;
            }
            
            try
            {
                FlashModuleListing modules = GetUpdatesAvailable(pci, state.ForceUpdate, UpdateTarget.USB);

                if (modules == null || modules.Module == null)
                {
                    return;
                }

                if (!File.Exists(modules.BinaryFileName))
                {
                    TraceQueue.TraceOld("Missing binary file required for update: " + modules.BinaryFileName, TracingLevel.Error, this);
                    return;
                }

                // The first USB block supplies the address for the follow-up packets; every USB
                // block in the listing is still verified and written below.
                FlashMapListing usbBlock = modules.Module.FlashBlocks.FirstOrDefault(block => block.Type == FlashMapListingType.USB);

                if (usbBlock == null)
                {
                    TraceQueue.TraceOld("Failed to find USB update block in binary file.", TracingLevel.Error, this);
                    return;
                }

                // Write USB Program
                using (Stream fileStream = FlashMap.GetStreamForPOFFile(modules.BinaryFileName))
                {
                    foreach (FlashMapListing block in modules.Module.FlashBlocks)
                    {
                        if (block.Type == FlashMapListingType.USB)
                        {
                            if (!state.ForceUpdate && VerifyBlock(fileStream, block, pci))
                            {
                                TraceQueue.TraceOld(string.Format("Skipping {0} because flash verify succeeded.", block.Name), TracingLevel.Verbose, this);
                            }
                            else // file and flash don't match
                            {
                                while (true)
                                {
                                    if (WriteBlock(fileStream, block, pci))
                                    {
                                        break;
                                    }

                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }

                // Each location gets up to five attempts 10 ms apart. Running out of attempts is
                // only logged, the next location is still tried, and the reboot flag is set
                // regardless.
                foreach (int location in new[] {104, 105})
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Uses the same byte-to-word halving and low/high split as the CPLD
                        // packets; NumOfWords is zero, so no data words are set.
                        int startAddress = usbBlock.StartAddress / 2;
                        DataIOPacket packet = new DataIOPacket()
                        {
                            FrameID = 0x00,
                            PortID = 0x00,
                            Type = PacketType.ImageIO,
                            Location = (ushort)location, // should always be 104 (video 1) or 105 (video 2)
                            StartColAddr = (ushort)startAddress,
                            RowAddr = (ushort)(startAddress >> 16),
                            WriteFlag = DataIOWriteFlag.WriteUbiSpecialFirmware,
                            NumOfWords = 0x00
                        };

                        TraceQueue.TraceOld(this, TracingLevel.Verbose, "Beginning USB update (Location {0})", location);

                        if (pci.WriteDataIOPacket(packet, hal.UsbWriteDelayBeforePoll, hal.UsbWriteDelayBetweenPolls, hal.UsbWritePollCount))
                        {
                            break;
                        }

                        TraceQueue.TraceOld("Failed to write USB DataIO write packet.  Will Retry...", TracingLevel.Error, this);
                        Thread.Sleep(10);
                    }
                }

                if (!state.ShutdownRequired)
                {
		            // wait for the shutdown event to suppress reboot required
                    state.RebootRequired = true;
                }
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred in USB update worker: {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Follows the USB worker's pattern for Network blocks, then sends a three-word packet
        /// carrying the MAC address to location 112. That packet gets up to five attempts, with
        /// fixed poll values of 10000, 10000 and 30 instead of the HAL settings.
        /// </summary>
        private void NetworkUpdateWorker(ref WorkerState state)
        {
            if (state == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;

            if (pci == null)
            {
                return;
            }

            // A missing or wrong-length address skips the whole network target, including the
            // block writes, and leaves the restart flags untouched.
            if (state.NetworkMacAddress == null || state.NetworkMacAddress.Length != 6)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Network adapter update cancelled because no mac address was specified for the adapter");
                return;
            }

            try
            {
                FlashModuleListing modules = GetUpdatesAvailable(pci, state.ForceUpdate, UpdateTarget.Network);

                if (modules == null || modules.Module == null)
                {
                    return;
                }

                if (!File.Exists(modules.BinaryFileName))
                {
                    TraceQueue.TraceOld("Missing binary file required for update: " + modules.BinaryFileName, TracingLevel.Error, this);
                    return;
                }

                // The first Network block gives the address for the MAC packet; every Network
                // block in the listing is still verified and written below.
                FlashMapListing networkBlock = modules.Module.FlashBlocks.FirstOrDefault(block => block.Type == FlashMapListingType.Network);

                if (networkBlock == null)
                {
                    TraceQueue.TraceOld("Failed to find Network update block in binary file.", TracingLevel.Error, this);
                    return;
                }

                using (Stream fileStream = FlashMap.GetStreamForPOFFile(modules.BinaryFileName))
                {
                    foreach (FlashMapListing block in modules.Module.FlashBlocks)
                    {
                        if (block.Type == FlashMapListingType.Network)
                        {
                            if (!state.ForceUpdate && VerifyBlock(fileStream, block, pci))
                            {
                                TraceQueue.TraceOld(string.Format("Skipping {0} because flash verify succeeded.", block.Name), TracingLevel.Verbose, this);
                            }
                            else // file and flash don't match
                            {
                                while (true)
                                {
                                    if (WriteBlock(fileStream, block, pci))
                                    {
                                        break;
                                    }

                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }

                for (int i = 0; i < 5; i++)
                {
                    int startAddress = networkBlock.StartAddress / 2;
                    DataIOPacket packet = new DataIOPacket()
                    {
                        FrameID = 0x00,
                        PortID = 0x00,
                        Type = PacketType.ImageIO,
                        Location = 112,
                        StartColAddr = (ushort)startAddress,
                        RowAddr = (ushort)(startAddress >> 16),
                        WriteFlag = DataIOWriteFlag.WriteUbiSpecialFirmware,
                        NumOfWords = 3
                    };

                    // MAC addresses for Ethernet are always sent "LSB:Byte5 ... MSB:Byte0"
                    byte[] programMacAddress = state.NetworkMacAddress.Reverse().ToArray();
                    // The six reversed bytes fill exactly the three 16-bit words declared in
                    // NumOfWords; bytes b0 to b5 of the caller's array are sent as b5 down to b0.
                    packet.SetDataBytes(programMacAddress, 0, programMacAddress.Length);

                    TraceQueue.TraceOld(this, TracingLevel.Verbose, "Beginning Network update");

                    // A failed send is logged and retried after 10 ms. After the fifth failure the
                    // loop ends, and the reboot flag below is still set.
                    if (pci.WriteDataIOPacket(packet, 10000, 10000, 30))
                    {
                        break;
                    }

                    TraceQueue.TraceOld("Failed to write Network DataIO write packet.  Will Retry...", TracingLevel.Error, this);
                    Thread.Sleep(10);
                }

                if (!state.ShutdownRequired)
                {
		            // wait for the shutdown event to suppress reboot required
                    state.RebootRequired = true;
                }
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred in Network update worker: {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Verifies and writes only LogoImage blocks, with no follow-up packet and no restart flag,
        /// so a logo-only run reports no reboot or power-off.
        /// </summary>
        private void LogoUpdateWorker(WorkerState state)
        {
            if (state == null)
            {
                return;
            }

            UbiPCIInterface pci = state.PciInterface;

            if (pci == null)
            {
                return;
            }

            try
            {
                FlashModuleListing modules = GetUpdatesAvailable(pci, state.ForceUpdate, UpdateTarget.Logo);

                if (modules == null || modules.Module == null)
                {
                    return;
                }

                if (!File.Exists(modules.BinaryFileName))
                {
                    TraceQueue.TraceOld("Missing binary file required for update: " + modules.BinaryFileName, TracingLevel.Error, this);
                    return;
                }

                // logoBlock is only checked for presence; the loop below handles every LogoImage
                // block in the listing.
                FlashMapListing logoBlock = modules.Module.FlashBlocks.FirstOrDefault(block => block.Type == FlashMapListingType.LogoImage);

                if (logoBlock == null)
                {
                    TraceQueue.TraceOld("Failed to find Logo update block in binary file.", TracingLevel.Error, this);
                    return;
                }

                using (Stream fileStream = FlashMap.GetStreamForPOFFile(modules.BinaryFileName))
                {
                    foreach (FlashMapListing block in modules.Module.FlashBlocks)
                    {
                        if (block.Type == FlashMapListingType.LogoImage)
                        {
                            if (!state.ForceUpdate && VerifyBlock(fileStream, block, pci))
                            {
                                TraceQueue.TraceOld(string.Format("Skipping {0} because flash verify succeeded.", block.Name), TracingLevel.Verbose, this);
                            }
                            else // file and flash don't match
                            {
                                while (true)
                                {
                                    if (WriteBlock(fileStream, block, pci))
                                    {
                                        break;
                                    }

                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred in Logo update worker: {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Verifies a specific memory block using a binary file stream
        /// </summary>
        /// <param name="fileStream">stream containing firmare data to compare</param>
        /// <param name="block">memory block to visit</param>
        /// <returns>true if flash matches binary file, false if failuire, or not all data matches</returns>
        private bool VerifyBlock(Stream fileStream, FlashMapListing block, UbiPCIInterface pci)
        {
            if (pci == null)
            {
                return false;
            }

            // Counts mismatched bytes across the whole block and stops reading once the count
            // passes 25. Any nonzero count means the caller rewrites the block.
            int errorCount = 0;
            string message = string.Format("Beginning verify on {0}", block.Name);
            TraceQueue.TraceOld(message, TracingLevel.Verbose, this);

            // The offset maps block addresses, which are flash-relative, onto positions in the
            // binary stream; a negative value is treated as a failed verify.
            int offset = FlashMap.GetFileAddressOffset(fileStream);

            if (offset < 0)
            {
                TraceQueue.TraceOld("Failed to find file offset for specified binary file.", TracingLevel.Error, this);
                return false;
            }

            // position the stream pointer at the first block
            fileStream.Seek(offset + block.StartAddress, SeekOrigin.Begin);

            ProgramPacket readWritePacket = new ProgramPacket();
            // Each 492-byte chunk is 246 16-bit words per read packet; WriteBlock uses the same
            // chunk size, so read and write packets line up.
            byte[] fileBuffer = new byte[492];

            // Block addresses are inclusive of EndAddress in this test, while the trimming below
            // stops the compared bytes at EndAddress itself.
            while (fileStream.Position - offset <= block.EndAddress && errorCount <= 25)
            {
                long readBufferStart = fileStream.Position;
                int bytesRead = fileStream.Read(fileBuffer, 0, fileBuffer.Length);

                // Ensure read occurs inside block scope to prevent read-only-ing beyond the address which would corrupt adjacent data
                int actualEnd = offset + block.EndAddress;
                // Trims the last chunk so bytes past the block end are not compared. With offset
                // 0, EndAddress 1000 and a chunk starting at 984, the read ends at 1476 and
                // bytesRead drops from 492 to 16.
                if (fileStream.Position >= actualEnd)
                {
                    bytesRead -= (int)(fileStream.Position - actualEnd);
                }

                // Ensure we didn't hit eof early
                if (bytesRead <= 0)
                {
                    break;
                }

                readWritePacket.Location = 100;
                readWritePacket.ReadFlag = DataIOReadFlag.ReadData;
                // The flash address is the stream position minus the offset, halved into words. An
                // odd byte count adds one word, so 17 bytes request 9 words.
                readWritePacket.StartAddress = (int)((readBufferStart - offset) / 2);
                readWritePacket.NumOfWords = (ushort)(bytesRead / 2);
                if (bytesRead % 2 != 0)
                {
                    readWritePacket.NumOfWords += 1;
                }

                // A failed read returns false at once, which every caller treats the same as a
                // mismatch, so the block gets rewritten.
                if (!pci.ReadDataIOPacket(readWritePacket, hal.FlashReadDelayBeforePoll, hal.FlashReadDelayBetweenPolls, hal.FlashReadPollCount))
                {
                    message = string.Format("Verify Failed for {0}. Error sending read request.", block.Name);
                    TraceQueue.TraceOld(message, TracingLevel.Error, this);
                    return false;
                }

                byte[] eepromBuffer = readWritePacket.GetDataBytes();
                // Only the trimmed length is compared, so the unused tail of either buffer never
                // counts as an error.
                for (int i = 0; i < bytesRead; i++)
                {
                    byte fileByte = fileBuffer[i];
                    byte flashByte = eepromBuffer[i];

                    if (fileByte != flashByte)
                    {
                        errorCount++;
                        if (errorCount > 25)
                        {
                            break;
                        }
                    }
                }
            }

            if (errorCount >= 25)
            {
                message = "Maximum verification failures reached for " + block.Name;
            }
            else
            {
                message = string.Format("Verification completed for {0} with {1} errors.", block.Name, errorCount);
            }

            TraceQueue.TraceOld(message, errorCount == 0 ? TracingLevel.Information : TracingLevel.Error, this);

            // Only a block with zero mismatched bytes counts as verified.
            return errorCount == 0;
        }

        private bool EraseBlock(FlashMapListing block, UbiPCIInterface pci)
        {
            if (pci == null)
            {
                return false;
            }

            // The erase works in 128 KiB sectors, rounded up. A 300000-byte block is 2 full
            // sectors plus a partial one, so 3 erase commands go out, at StartAddress,
            // StartAddress + 131072 and StartAddress + 262144, each halved into a word address.
            int sectorSize = 131072;
            int sectors = block.Length / sectorSize;

            if (block.Length % sectorSize != 0)
            {
                sectors += 1;
            }

            TraceQueue.TraceOld("Beginning erase on " + block.Name, TracingLevel.Verbose, this);

            ProgramPacket eraseCommand = new ProgramPacket();

            for (int i = 0; i < sectors; i++)
            {
                // Each sector gets up to five attempts, 100 ms apart. A fifth failure abandons the
                // whole erase with false, leaving the earlier sectors erased.
                for (int x = 0; x < 5; x++)
                {
                    eraseCommand.Location = 100;
                    eraseCommand.StartAddress = (block.StartAddress + sectorSize * i) / 2;
                    eraseCommand.WriteFlag = DataIOWriteFlag.Erase;

                    if (pci.WriteDataIOPacket(eraseCommand, hal.FlashEraseDelayBeforePoll, hal.FlashEraseDelayBetweenPolls, hal.FlashErasePollCount))
                    {
                        break;
                    }

                    TraceQueue.TraceOld("Error sending erase command.  Retrying...", TracingLevel.Error, this);

                    if (x >= 4)
                    {
                        return false;
                    }

                    Thread.Sleep(100);
                }
            }

            TraceQueue.TraceOld("Erase completed for " + block.Name, TracingLevel.Information, this);
            return true;
        }

        /// <summary>
        /// Erases the block, writes it in 492-byte chunks with up to five attempts each, then
        /// verifies the whole block again. A true result means the flash now matches the file.
        /// </summary>
        private bool WriteBlock(Stream fileStream, FlashMapListing block, UbiPCIInterface pci)
        {
            if (pci == null)
            {
                return false;
            }

            // Program commands go only onto freshly erased sectors. An erase failure returns
            // false, and the worker loops calling this restart from the erase.
            if (!EraseBlock(block, pci))
            {
                return false;
            }

            TraceQueue.TraceOld("Beginning programming for " + block.Name, TracingLevel.Verbose, this);

            byte[] fileBuffer = new byte[492];

            int fileOffset = FlashMap.GetFileAddressOffset(fileStream);
            ProgramPacket writePacket = new ProgramPacket();

            fileStream.Seek(fileOffset + block.StartAddress, SeekOrigin.Begin);

            while (fileStream.Position - fileOffset <= block.EndAddress)
            {
                // Clearing the buffer keeps bytes from the previous chunk out of a short final
                // read.
                Array.Clear(fileBuffer, 0, fileBuffer.Length);

                long filePointer = fileStream.Position;
                int bytesRead = fileStream.Read(fileBuffer, 0, fileBuffer.Length);

                // Unlike VerifyBlock, running out of file before the block end is an error here
                // and fails the write.
                if (bytesRead <= 0)
                {
                    TraceQueue.TraceOld("Unexpected end of file encountered", TracingLevel.Critical, this);
                    return false;
                }

                // Bytes read past the block's end are not sent, so adjacent flash is left untouched.
                int actualEnd = fileOffset + block.EndAddress;
                if (fileStream.Position >= actualEnd)
                {
                    bytesRead -= (int)(fileStream.Position - actualEnd);
                }

                // A chunk that starts exactly at the block end trims to nothing and ends the loop.
                if (bytesRead <= 0)
                {
                    break;
                }

                // Check if we have a blank frame
                if (Array.TrueForAll(fileBuffer, b => b == 0xFF))
                {
                    // Don't send erased areas
                    continue;
                }

                bool sent = false;
                int address = 0;

                for (int i = 0; i < 5; i++)
                {
                    writePacket.Location = 100;
                    writePacket.WriteFlag = DataIOWriteFlag.WriteDataUbi;
                    // Uses the same address rule as VerifyBlock: the stream position minus the
                    // file offset, halved into 16-bit words.
                    writePacket.StartAddress = (int)((filePointer - fileOffset) / 2);
                    writePacket.SetDataBytes(fileBuffer, 0, fileBuffer.Length);

                    // ceiling((end - start) / bytes per word)
                    writePacket.NumOfWords = (ushort)(bytesRead / 2);

                    // are we byte-aligned or need to pad? if odd sets needs an extra 16 bit count
                    if (bytesRead % 2 != 0)
                    {
                        writePacket.NumOfWords += 1;
                    }

                    address = writePacket.StartAddress;

                    if (!pci.WriteDataIOPacket(writePacket, hal.FlashProgramDelayBeforePoll, hal.FlashProgramDelayBetweenPolls, hal.FlashProgramPollCount))
                    {
                        if (writePacket.WriteFlag == DataIOWriteFlag.WriteData)
                        {
                            TraceQueue.TraceOld("Error sending program command.  Retrying...", TracingLevel.Error, this);
                        }
                        else
                        {
                            TraceQueue.TraceOld(string.Format("Received 0x{0:X} response when writing {1} block at 0x{2:X}.  Retrying...", (int)writePacket.WriteFlag, block.Name, address), TracingLevel.Error, this);
                        }
                        Thread.Sleep(10);
                    }
                    else
                    {
                        sent = true;
                        break;
                    }
                }

                // After five failed attempts the write stops with false; bytes already programmed
                // stay in flash until the caller's next erase.
                if (!sent)
                {
                    TraceQueue.TraceOld(string.Format("Failed to write {0} block at 0x{1:X}.  Exiting...", block.Name, address), TracingLevel.Critical, this);
                    return false;
                }

                writePacket.StartAddress += writePacket.NumOfWords;
            }

            TraceQueue.TraceOld("Successfully completed writing " + block.Name, TracingLevel.Information, this);

            // Verification seeks back to the block start on the same stream, so the position left
            // by the write loop doesn't matter, and a mismatch makes the whole write report
            // failure.
            return VerifyBlock(fileStream, block, pci);
        }

        /// <summary>
        /// RebootRequired and ShutdownRequired are copied into the event args for listeners.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception escaping worker_DoWork arrives here as e.Error. It is logged, the state
            // is then treated as null, and no completion event is raised.
            if (e.Error != null)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred in update worker: {1}", e.Error.GetType().Name, e.Error.Message);
            }

            WorkerState state = e.Error == null ? e.Result as WorkerState : null;

            if (state != null)
            {
                // EraseOnly decides which event fires; both events carry the same reboot and
                // power-off flags taken from the state.
                if (state.EraseOnly)
                {
                    TraceQueue.TraceOld("Erase operation completed", TracingLevel.Verbose, this);
                    // With no subscribers the completion is only logged.
                    if (EraseComplete != null)
                    {
                        EraseComplete(this, new UpdaterOperationCompletedEventArgs() { IsRebootRequired = state.RebootRequired, IsPowerOffRequired = state.ShutdownRequired });
                    }
                }
                else
                {
                    TraceQueue.TraceOld("Program / Verify operation completed", TracingLevel.Verbose, this);
                    if (ProgrammingComplete != null)
                    {
                        ProgrammingComplete(this, new UpdaterOperationCompletedEventArgs() { IsRebootRequired = state.RebootRequired, IsPowerOffRequired = state.ShutdownRequired });
                    }
                }
            }
            else
            {
                TraceQueue.TraceOld("Update worker complete event received a null state object.", TracingLevel.Error, this);
            }
        }

        /// <summary>
        /// Says where the FPGA configuration was loaded from; getCurrentRunningFlashState returns
        /// only AllInMainFlash, AllInBackupFlash or Unknown.
        /// </summary>
        protected enum FlashState
        {
            AllInMainFlash,
            AllInBackupFlash,
            Mixed,
            Unknown
        }

        /// <summary>
        /// Reads one status packet. A null interface or a failed read gives Unknown; otherwise the
        /// FPGALoadedFromBackupConfig bit chooses backup or main.
        /// </summary>
        protected FlashState getCurrentRunningFlashState(UbiPCIInterface pci)
        {
            if (pci == null)
            {
                return FlashState.Unknown;
            }

            UbiStatusPacket statusPacket = new UbiStatusPacket();
            if (!pci.GetPacket(statusPacket, 0, 0, PacketType.Status))
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Failed to read status packet when checking Flash running state");
                return FlashState.Unknown;
            }

            // since we don't know what it means for the FPGA to have half the configuration in main flash and the other half in backup flash just return this first in first out version
            if (statusPacket.FPGALoadedFromBackupConfig)
            {
                return FlashState.AllInBackupFlash;
            }

            return FlashState.AllInMainFlash;
        }

        /// <summary>
        /// Carries one request and its results between the entry point, the target workers and the
        /// completion handler; all workers in a run share one instance.
        /// </summary>
        protected class WorkerState
        {
            public UbiPCIInterface PciInterface { get; set; }
            public bool ForceUpdate { get; set; }

            /// <summary>
            /// Defaults to MainFlash, so a state built without a Target updates only the main
            /// flash.
            /// </summary>
            private UpdateTarget target = UpdateTarget.MainFlash;
            public UpdateTarget Target 
            {
                get
                {
                    return target;
                }
                
                set
                {
                    this.target = value;
                }
            }

            public bool EraseOnly { get; set; }
            /// <summary>
            /// Set by the main-flash and backup-flash workers after a successful write, and by the
            /// USB and network workers when no shutdown is pending; ShutdownRequired is set only by
            /// the CPLD worker.
            /// </summary>
            public bool RebootRequired { get; set; }
            public bool ShutdownRequired { get; set; }

            /// <summary>
            /// This is the Network MAC address used only with the Network Update target, which programs MAC addresses into network devices
            /// </summary>
            public byte[] NetworkMacAddress { get; set; }
        }
    }
}
