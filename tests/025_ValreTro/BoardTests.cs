using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Calrevel.IO.Packets.Ubi;
using Calrevel.IO.PCIe;
using Calrevel.IO.PCIe.HID;
using Calrevel.IO.PCIe.Updater;
using ValreTro.Common;
using Xunit;

namespace Tests.ValreTro
{
    public class BoardTests
    {
        private static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "boardtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private class UpdateInfo : IFirmwareUpdateInfoProvider
        {
            public string Folder;
            public int FlashReadDelayBeforePoll => 0;
            public int FlashReadDelayBetweenPolls => 0;
            public int FlashReadPollCount => 1;
            public int FlashProgramDelayBeforePoll => 0;
            public int FlashProgramDelayBetweenPolls => 0;
            public int FlashProgramPollCount => 1;
            public int FlashEraseDelayBeforePoll => 0;
            public int FlashEraseDelayBetweenPolls => 0;
            public int FlashErasePollCount => 1;
            public int CpldWriteDelayBeforePoll => 0;
            public int CpldWriteDelayBetweenPolls => 0;
            public int CpldWritePollCount => 1;
            public int UsbWriteDelayBeforePoll => 0;
            public int UsbWriteDelayBetweenPolls => 0;
            public int UsbWritePollCount => 1;
            public bool IsFirmwareCPLDUpdateAllowed => true;
            public string GetFirmwareBinaryPath() { return Folder; }
        }

        [Fact]
        public void StartupWithoutBoardFailsAndLeavesTheInterfaceDisconnected()
        {
            var pci = new UbiPCIInterface();
            try
            {
                Assert.False(pci.Startup(true, true));
                Assert.False(pci.IsConnected);
                Assert.False(pci.IsRunning);
                // every board exchange fails instead of touching a device
                Assert.False(pci.GetPacket(new UbiStatusPacket()));
                Assert.Null(pci.GetBoardUniqueIdentifier(0));
                Assert.Null(pci.ReadEdidDataFromInput(0));
            }
            finally { pci.Shutdown(); }
        }

        [Fact]
        public void FlashMapLoadsFromPofInsideZip()
        {
            var dir = NewFolder();
            try
            {
                // POF layout as FlashMap reads it: the image starts at the "Vista" signature, the
                // flash map is a ';'-separated list at the end, each entry a type character then
                // "name start lengthInBits" in hex; anything after the last ';' is not an entry.
                var pof = new MemoryStream();
                pof.Write(new byte[16], 0, 16);
                pof.Write(Encoding.ASCII.GetBytes("Vista"), 0, 5);
                pof.Write(new byte[4000], 0, 4000);
                var map = "mfactory_default 0 400;mPage_1 80 800;mcpld_cfm 200 100;musb_hid_device 300 10;mlogo 400 8;tail";
                pof.Write(Encoding.ASCII.GetBytes(map), 0, map.Length);
                var pofDir = Path.Combine(dir, "pof");
                Directory.CreateDirectory(pofDir);
                File.WriteAllBytes(Path.Combine(pofDir, "image.pof"), pof.ToArray());
                var zip = Path.Combine(dir, "image.zip");
                ZipFile.CreateFromDirectory(pofDir, zip);

                var flashMap = FlashMap.LoadFromPOFFile(zip);

                Assert.NotNull(flashMap);
                Assert.Equal(new[] { "factory_default", "Page_1", "cpld_cfm", "usb_hid_device", "logo" }, flashMap.Listings.Select(l => l.Name));
                Assert.Equal(new[] { FlashMapListingType.BackupFlash, FlashMapListingType.MainFlash, FlashMapListingType.CPLD, FlashMapListingType.USB, FlashMapListingType.LogoImage },
                    flashMap.Listings.Select(l => l.Type).ToArray());
                // 0x800 bits are 256 bytes from 0x80, end inclusive
                Assert.Equal(0x80, flashMap.Listings[1].StartAddress);
                Assert.Equal(0x80 + 256 - 1, flashMap.Listings[1].EndAddress);
                // the updater finds the image start inside the zipped POF
                Assert.Equal(16, FlashMap.GetFileAddressOffset(zip));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void VersionsXmlLoadsButUpdaterProgramsNothingWithoutBoard()
        {
            var dir = NewFolder();
            var pci = new UbiPCIInterface();
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "image.zip"), new byte[0]);
                File.WriteAllText(Path.Combine(dir, "Versions.xml"),
                    "<?xml version=\"1.0\"?>\n<FlashVersionMap>\n  <UbiBoard>\n    <BinaryFileName>/built/elsewhere/image.zip</BinaryFileName>\n" +
                    "    <Module>\n      <FabricRevision>2</FabricRevision>\n      <FirmwareVersion>7</FirmwareVersion>\n      <CPLDRevision>3</CPLDRevision>\n" +
                    "      <FlashBlocks>\n        <FlashMapListing><Name>Page_1</Name><StartAddress>128</StartAddress><EndAddress>383</EndAddress><Type>MainFlash</Type></FlashMapListing>\n" +
                    "        <FlashMapListing><Name>cpld_cfm</Name><StartAddress>512</StartAddress><EndAddress>543</EndAddress><Type>CPLD</Type></FlashMapListing>\n" +
                    "      </FlashBlocks>\n    </Module>\n  </UbiBoard>\n</FlashVersionMap>\n");

                var versions = new FlashVersionMap(Path.Combine(dir, "Versions.xml"));

                // the image is looked for beside Versions.xml, not where it was built
                Assert.Equal(Path.Combine(dir, "image.zip"), versions.UbiBoard.BinaryFileName);
                Assert.Equal(7, versions.UbiBoard.Module.FirmwareVersion);
                Assert.Equal(3, versions.UbiBoard.Module.CPLDRevision);
                Assert.Equal(new[] { FlashMapListingType.MainFlash, FlashMapListingType.CPLD }, versions.UbiBoard.Module.FlashBlocks.Select(b => b.Type).ToArray());
                Assert.Equal(255, versions.UbiBoard.Module.FlashBlocks[0].Length);

                Assert.False(pci.Startup(true, true));
                var updater = new FirmwareUpdater(new UpdateInfo { Folder = dir });
                // the manifest is found, but with no board to read versions from nothing is due
                Assert.True(updater.IsUpdateAvailable(pci, true));
                Assert.False(updater.IsUpdateAvailable(pci, false, UpdateTarget.MainFlash | UpdateTarget.CPLD | UpdateTarget.USB));
                var result = updater.ProgramSystem(pci, false);
                Assert.Equal(UpdateResult.Success, result.Result);
                Assert.Equal(RebootRequirement.None, result.RebootRequirement);
                Assert.Equal(UpdateResult.NoChannelToUpdate, updater.ProgramFlash(null, false));
                Assert.Equal(UpdateResult.MissingMacAddress, updater.ProgramNetwork(pci, new byte[5], false));
            }
            finally
            {
                pci.Shutdown();
                Directory.Delete(dir, true);
            }
        }

        private static byte[] Report(KeyboardHID hid, string key, bool down)
        {
            var action = new KeyboardAction { IsKeyDown = down, Key = (Key)Enum.Parse(typeof(Key), key) };
            var packet = hid.SendKey(action);
            Assert.Equal(16, packet.Location);
            Assert.Equal(8, packet.NumOfWords);
            return packet.GetDataBytes(0, 8);
        }

        private static CursorAction At(double x, double y, CursorAction action)
        {
            action.Position = new Point(x, y);
            return action;
        }

        [Fact]
        public void KeyboardReportsCarryModifierBitsAndUpToSixUsageCodes()
        {
            // Boot keyboard report: byte 0 modifier bits (LeftShift 0x02, RightCtrl 0x10), byte 1
            // reserved, bytes 2-7 usage codes of the held keys (HID usage table, page 0x07).
            var hid = new KeyboardHID(16);
            Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0, 0, 0 }, Report(hid, "LeftShift", true));
            Assert.Equal(new byte[] { 0x02, 0, 0x0B, 0, 0, 0, 0, 0 }, Report(hid, "H", true));
            Assert.Equal(new byte[] { 0x12, 0, 0x0B, 0, 0, 0, 0, 0 }, Report(hid, "RightCtrl", true));
            Assert.Equal(new byte[] { 0x10, 0, 0x0B, 0, 0, 0, 0, 0 }, Report(hid, "LeftShift", false));
            Assert.Equal(new byte[] { 0x10, 0, 0x0B, 0x0C, 0, 0, 0, 0 }, Report(hid, "I", true));
            Assert.Equal(new byte[] { 0x10, 0, 0x0C, 0, 0, 0, 0, 0 }, Report(hid, "H", false));

            // a seventh held key drops the oldest one
            foreach (var key in new[] { "Space", "Tab", "F1", "D1", "Z" })
            {
                Report(hid, key, true);
            }
            Assert.Equal(new byte[] { 0x10, 0, 0x2C, 0x2B, 0x3A, 0x1E, 0x1D, 0x04 }, Report(hid, "A", true));
        }

        [Fact]
        public void MouseReportsCarryButtonsScaledAbsolutePositionAndWheelDirection()
        {
            // Absolute pointer report: byte 0 buttons (bit 0 left, bit 1 right, bit 2 middle), X and
            // Y as 16-bit little-endian values scaled to 0..0x7FFF across the display, then the
            // wheel as one signed step.
            var hid = new MouseHID(17);

            var packet = hid.MouseCommand(At(960, 540, new CursorAction { LeftButtonDown = true }), 1920, 1080);
            Assert.Equal(17, packet.Location);
            Assert.Equal(3, packet.NumOfWords);
            Assert.Equal(new byte[] { 0x01, 0x00, 0x40, 0x00, 0x40, 0x00 }, packet.GetDataBytes(0, 6));

            packet = hid.MouseCommand(At(1920, 0, new CursorAction { RightButtonDown = true, MiddleButtonDown = true, WheelDelta = -120 }), 1920, 1080);
            Assert.Equal(new byte[] { 0x06, 0xFF, 0x7F, 0x00, 0x00, 0xFF }, packet.GetDataBytes(0, 6));

            // an unknown display size falls back to 1920x1080
            packet = hid.MouseCommand(At(480, 1080, new CursorAction { WheelDelta = 3 }), 0, 0);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x20, 0xFF, 0x7F, 0x01 }, packet.GetDataBytes(0, 6));
        }
    }
}
