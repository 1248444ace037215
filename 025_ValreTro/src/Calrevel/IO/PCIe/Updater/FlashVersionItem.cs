/*
 * Holds the version numbers read from one board, covering fabric, firmware, CPLD, USB and network,
 * together with the flash blocks meant to be written to it. RemoveBlocksNotOfType narrows those
 * blocks to the wanted region types in place. VersionsMatch compares two items only for the
 * component groups flagged in an UpdateTarget. A false result means an update is needed: the items
 * differ, one of them is null, or a logo update was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FENVAVEL.Logging;

namespace Calrevel.IO.PCIe.Updater
{
    public class FlashVersionItem
    {
        public int FabricRevision { get; set; }
        public int FabricBuild { get; set; }
        public int FirmwareVersion { get; set; }
        public int FirmwareBuild { get; set; }
        public int CPLDRevision { get; set; }
        public int CPLDBuild { get; set; }
        public int USB1BuildMajor { get; set; }
        public int USB1BuildMinor { get; set; }
        public int USB2BuildMajor { get; set; }
        public int USB2BuildMinor { get; set; }
        public int NetworkAdapter { get; set; }

        private List<FlashMapListing> flashBlocks = new List<FlashMapListing>();
        /// <summary>
        /// The setter replaces the whole list, and the list is then shared with whoever supplied
        /// it.
        /// </summary>
        public List<FlashMapListing> FlashBlocks
        {
            get { return this.flashBlocks; }
            set { this.flashBlocks = value; }
        }
        
        /// <summary>
        /// Keeps only blocks whose type is listed. A null or empty argument removes every block.
        /// </summary>
        public void RemoveBlocksNotOfType(params FlashMapListingType[] targetTypes)
        {
            if (targetTypes == null || targetTypes.Length == 0)
            {
                this.FlashBlocks.Clear();
                return;
            }

           // The index advances only when a block is kept, because RemoveAt shifts the next block
           // into slot i. For example, types [Main, CPLD, Main] filtered to CPLD leaves one block
           // after three passes.
           for (int i = 0; i < this.flashBlocks.Count; )
            {
                FlashMapListingType type = this.flashBlocks[i].Type;
                if (targetTypes.Contains(type))
                {
                    i++;
                }
                else
                {
                    this.flashBlocks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Checks each flagged group in turn and returns false at the first mismatch, tracing both
        /// sides when printMismatchedVersion is true. With no flagged group differing, or no flags
        /// at all, it returns true. The logo flag returns false before any other group is compared.
        /// </summary>
        public static bool VersionsMatch(FlashVersionItem current, FlashVersionItem available, UpdateTarget types, bool printMismatchedVersion = true)
        {
            if (current == null || available == null)
            {
                return false;
            }
            if (types.HasFlag(UpdateTarget.Logo))
            {
                // Update logo is always performed since there is no effective way to check version.
                return false;
            }
            if (types.HasFlag(UpdateTarget.MainFlash))
            {
                if (current.FirmwareBuild != available.FirmwareBuild ||
                    current.FirmwareVersion != available.FirmwareVersion ||
                    current.FabricBuild != available.FabricBuild ||
                    current.FabricRevision != available.FabricRevision)
                {
                    if (printMismatchedVersion)
                    {
                        // The trace prints build before version, in the same order as the fields
                        // listed here.
                        TraceQueue.TraceOld(string.Format("Firmware Current: {0}.{1}\tAvailable {2}.{3}", current.FirmwareBuild, current.FirmwareVersion, available.FirmwareBuild, available.FirmwareVersion));
                        TraceQueue.TraceOld(string.Format("Fabric Current: {0}.{1}\tAvailable {2}.{3}", current.FabricBuild, current.FabricRevision, available.FabricBuild, available.FabricRevision));
                    }
                    return false;
                }
            }
            if (types.HasFlag(UpdateTarget.CPLD))
            {
                if (current.CPLDBuild != available.CPLDBuild || current.CPLDRevision != available.CPLDRevision)
                {
                    if (printMismatchedVersion)
                    {
                        TraceQueue.TraceOld(string.Format("CPLD Current: {0}.{1}\tAvailable: {2}.{3}", current.CPLDBuild, current.CPLDRevision, available.CPLDBuild, available.CPLDRevision));
                    }
                    return false;
                }
            }
            if (types.HasFlag(UpdateTarget.USB))
            {
                // Both USB controllers are compared, and a difference in any of the four numbers
                // counts as a mismatch.
                if (current.USB1BuildMajor != available.USB1BuildMajor ||
                    current.USB1BuildMinor != available.USB1BuildMinor ||
                    current.USB2BuildMajor != available.USB2BuildMajor ||
                    current.USB2BuildMinor != available.USB2BuildMinor)
                {
                    if (printMismatchedVersion)
                    {
                        TraceQueue.TraceOld(string.Format("USB1 Current: {0}.{1}\tAvailable: {2}.{3}", current.USB1BuildMajor, current.USB1BuildMinor, available.USB1BuildMajor, available.USB1BuildMinor));
                        TraceQueue.TraceOld(string.Format("USB2 Current: {0}.{1}\tAvailable: {2}.{3}", current.USB2BuildMajor, current.USB2BuildMinor, available.USB2BuildMajor, available.USB2BuildMinor));
                    }
                    return false;
                }
            }
            if (types.HasFlag(UpdateTarget.Network))
            {
                if (current.NetworkAdapter != available.NetworkAdapter)
                {
                    if (printMismatchedVersion)
                    {
                        TraceQueue.TraceOld(string.Format("Network Current: {0}\tAvailable: {1}", current.NetworkAdapter, available.NetworkAdapter));
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
