/*
 * Builds and loads a Versions.xml settings file that pairs one board's version item with the path
 * of its programming binary. Generate reads the flash layout from a POF file and then queries the
 * live board over PCIe, combining both into one listing. QuerySystem fetches an Ident packet and
 * then a Status packet and copies their version fields into a FlashVersionItem. Loading from disk
 * rebases the stored binary path onto the directory holding the XML file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using FENVAVEL.Inputs.Xml;
using FENVAVEL.Logging;

using Calrevel.IO.Packets;
using Calrevel.IO.Packets.Ubi;

namespace Calrevel.IO.PCIe.Updater
{
    public class FlashVersionMap : SettingsFile
    {
        public override string DefaultFileName
        {
            get { return "Versions.xml"; }
        }

        public FlashModuleListing UbiBoard { get; set; }

        /// <summary>
        /// Makes sure UbiBoard is never null before Load or an object initializer fills it.
        /// </summary>
        private FlashVersionMap()
        {
            this.UbiBoard = new FlashModuleListing();
        }

        public FlashVersionMap(string fileName)
            : this()
        {
            // After loading, only the file name of the stored binary path is kept and joined with
            // the XML's directory. For example, "D:\old\fw.pof" read from "C:\pkg\Versions.xml"
            // becomes "C:\pkg\fw.pof".
            this.Load(fileName);

            string basePath = System.IO.Path.GetDirectoryName(fileName);
            string binaryName = System.IO.Path.GetFileName(this.UbiBoard.BinaryFileName);
            this.UbiBoard.BinaryFileName = System.IO.Path.Combine(basePath, binaryName);
        }

        /// <summary>
        /// Returns null if pci is null, the file is missing, the POF map cannot be loaded or has no
        /// listings, or the board query fails. The file is parsed before the board is queried, so a
        /// bad file causes no PCIe traffic.
        /// </summary>
        public static FlashVersionMap Generate(UbiPCIInterface pci, string binaryFile)
        {
            if (pci == null || string.IsNullOrEmpty(binaryFile) || !File.Exists(binaryFile))
            {
                return null;
            }

            FlashMap binaryMap = FlashMap.LoadFromPOFFile(binaryFile);
            if (binaryMap == null || binaryMap.Listings.Count == 0)
            {
                return null;
            }
            FlashVersionItem module = QuerySystem(pci);
            if (module == null)
            {
                return null;
            }
            FlashModuleListing ubiListing = new FlashModuleListing()
            {
                BinaryFileName = binaryFile,
                Module = module,
            };
            // The Module is known to be set here, so it is used without a further check.
            ubiListing.Module.FlashBlocks.AddRange(binaryMap.Listings);

            FlashVersionMap map = new FlashVersionMap()
            {
                UbiBoard = ubiListing,
            };
            return map;
        }

        /// <summary>
        /// Both packets must be read; if either read fails, the failure is traced and null is
        /// returned. Fabric and firmware numbers come from the Ident packet, and CPLD and USB
        /// numbers come from the Status packet.
        /// </summary>
        public static FlashVersionItem QuerySystem(IPCIExpressInterface pci)
        {
            UbiIdentPacket identPacket = new UbiIdentPacket();
            if (!pci.GetPacket(identPacket, 0, 0, PacketType.Ident))
            {
                TraceQueue.TraceOld("Failed to read Ident packet from PCI interface");
                return null;
            }

            UbiStatusPacket statusPacket = new UbiStatusPacket();
            if (!pci.GetPacket(statusPacket, 0, 0, PacketType.Status))
            {
                TraceQueue.TraceOld("Failed to read status packet from PCI interface");
                return null;
            }

            FlashVersionItem item = new FlashVersionItem()
            {
                FabricBuild = identPacket.FPGAFabricBuild,
                FabricRevision = identPacket.FPGAFabricRevision,
                FirmwareBuild = identPacket.FirmwareBuild,
                FirmwareVersion = identPacket.FirmwareVersion,

                CPLDBuild = statusPacket.CPLDBuild,
                CPLDRevision = statusPacket.CPLDRevision,

                USB1BuildMajor = statusPacket.USB1BuildMajor,
                USB1BuildMinor = statusPacket.USB1BuildMinor,
                USB2BuildMajor = statusPacket.USB2BuildMajor,
                USB2BuildMinor = statusPacket.USB2BuildMinor,
            };
            
            return item;
        }
    }
}
