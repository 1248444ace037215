/*
 * Builds a list of named flash regions, each with a start, an end and a type, from one of three
 * sources: the map string near the end of a POF file (plain or inside a zip), a tab-separated map
 * text file, or a raw .bin file treated as one region. GetStreamForPOFFile turns a .pof or .zip
 * path into a readable stream. That stream is used both to load listings and to find where image
 * data starts in the file. FlashMap instances are created only by the static Load methods, which
 * store the source path so the instance GetFileAddressOffset can reopen it later. Each listing's
 * type comes from its name through FlashMapListing.ParseType. Most failures are traced and then
 * returned as null or -1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using FENVAVEL.Logging;
using Calrevel.Common;

namespace Calrevel.IO.PCIe.Updater
{
    public class FlashMap
    {
        /// <summary>
        /// Returns the same list instance the loaders fill, so callers can add or remove entries in
        /// place.
        /// </summary>
        public List<FlashMapListing> Listings
        {
            get
            {
                return this.listings;
            }
        }

        private readonly List<FlashMapListing> listings = new List<FlashMapListing>();


        /// <summary>
        /// Returned when the first 1024 bytes of a POF stream hold no signature.
        /// </summary>
        private const int defaultFileOffset = 0x8A;  // POF physical starting in Flash
        public string FileName { get; private set; }

        /// <summary>
        /// Private, so a FlashMap exists only through LoadFromPOFFile, LoadFromMapFile or
        /// LoadFromBinFile.
        /// </summary>
        private FlashMap(string fileName)
        {
            this.FileName = fileName;
        }

        /// <summary>
        /// Reopens the file this map was loaded from by calling the path-based overload with
        /// FileName.
        /// </summary>
        public int GetFileAddressOffset()
        {
            return GetFileAddressOffset(this.FileName);
        }

        /// <summary>
        /// Returns -1 for a null stream or a read error, the index of the signature if found, and
        /// 0x8A otherwise. The stream is rewound to its start before reading.
        /// </summary>
        public static int GetFileAddressOffset(Stream fileStream)
        {
            if (fileStream == null)
            {
                return -1;
            }
            try
            {
                byte[] buffer = new byte[1024];
                fileStream.Seek(0, SeekOrigin.Begin);
                int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                // Finds the first match only. If five or fewer bytes were read, the loop checks no
                // position and the default offset is used.
                for (int i = 0; i < bytesRead - 5; i++)
                {
                    // look for the ASCII signature marking the start of the image data
                    if (buffer[i] == 0x56 && buffer[i + 1] == 0x69 && buffer[i + 2] == 0x73 && buffer[i + 3] == 0x74 && buffer[i + 4] == 0x61)
                    {
                        return i;
                    }
                }
                return FlashMap.defaultFileOffset;
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld("Exception looking for POF address offset: " + e.Message);
                return -1;
            }
        }
        /// <summary>
        /// Returns -1 for a missing file and 0 for any .bin file without opening it. POF and zip
        /// files are scanned for the signature.
        /// </summary>
        public static int GetFileAddressOffset(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return -1;
            }
            if (fileName.ToLower().EndsWith(".bin"))
            {
                return 0;
            }
            // A zip with no .pof entry gives a null stream here, which the stream overload turns
            // into -1; using accepts a null resource.
            using (Stream stream = FlashMap.GetStreamForPOFFile(fileName))
            {
                return FlashMap.GetFileAddressOffset(stream);
            }
        }

        public static string GetDefaultBinaryLocation()
        {
            return Path.Combine(VersionPathUtility.GetApplicationPath(), "Binaries", "FPGA");
        }

        public static string FindBinaryFileInDefaultDirectory()
        {
            return FindBinaryFileInDirectory(GetDefaultBinaryLocation());
        }

        /// <summary>
        /// Returns the first file, in the order Directory.GetFiles gives, whose name ends in .pof
        /// or .zip (case ignored), or null if there is none or the directory is missing.
        /// </summary>
        public static string FindBinaryFileInDirectory(string binaryPath)
        {
            if (string.IsNullOrEmpty(binaryPath) || !Directory.Exists(binaryPath))
            {
                return null;
            }
            return Directory.GetFiles(binaryPath).FirstOrDefault(fileName => fileName.ToLower().EndsWith(".pof") || fileName.ToLower().EndsWith(".zip"));
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it. Returns null if the file is
        /// missing or a zip holds no .pof entry. Any other extension is opened directly as a
        /// read-only FileStream.
        /// </summary>
        public static Stream GetStreamForPOFFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            if (string.Compare(Path.GetExtension(fileName), ".zip", true) == 0)
            {
                ZipArchive archive = null;
                try
                {
                    archive = ZipFile.OpenRead(fileName);
                    // The first entry with a .pof extension wins. On that path the archive is not
                    // disposed here, because the returned entry stream is built from it.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (string.Compare(Path.GetExtension(entry.FullName), ".pof", true) == 0)
                        {
                            return new ZipArchiveEntryStream(entry);
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(string.Format("{0} occurred while checking archive for programming file: {1}", e.GetType().Name, e.Message));
                }

                // Reached only when no entry matched or opening or reading the archive threw, so
                // the archive is closed before returning null.
                if (archive != null)
                {
                    archive.Dispose();
                    archive = null;
                }
                return null;
            }
            return new FileStream(fileName, System.IO.FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// Reads the flash map string stored after the last 'm' marker found in the final 1000
        /// bytes, then parses its ';'-separated entries. Any exception, including a null stream
        /// from a zip without a .pof, is traced and gives null.
        /// </summary>
        public static FlashMap LoadFromPOFFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            try
            {
                byte[] mapStringBytes;
                using (Stream binaryStream = FlashMap.GetStreamForPOFFile(fileName))
                {
                    long mapStringStartPosition;

                    // Find and load 'm' type encoded flash map string.
                    binaryStream.Seek(-1000, SeekOrigin.End);

                    // Reads forward one byte at a time until an 'm' is read or the position
                    // reaches Length-1.
                    do
                    {
                    }
                    while (binaryStream.ReadByte() != 'm' && binaryStream.Position < binaryStream.Length - 1);
                    // Steps back onto the byte just read, so the copy begins at the 'm' itself. If
                    // no 'm' was found, this leaves only the last two bytes.
                    binaryStream.Seek(-1, SeekOrigin.Current);

                    mapStringStartPosition = binaryStream.Position;
                    long bytesAvailable = binaryStream.Length - binaryStream.Position;
                    if (bytesAvailable <= 0)
                    {
                        return null;
                    }
                    mapStringBytes = new byte[bytesAvailable];
                    binaryStream.Read(mapStringBytes, 0, mapStringBytes.Length);
                }

                string mapString = System.Text.Encoding.ASCII.GetString(mapStringBytes);
                // Drops everything from the last ';' onward, then splits on ';' and skips empty
                // pieces. For "mA 0 10;mB 10 20;xx" this gives "mA 0 10" and "mB 10 20". A string
                // with no ';' makes Remove throw, and the catch returns null.
                string[] listingStrings = mapString.Remove(mapString.LastIndexOf(';')).Split(new char[]
                {
                    ';'
                },
                StringSplitOptions.RemoveEmptyEntries);

                FlashMap map = new FlashMap(fileName);
                // Entries ParsePofEntry rejects are skipped without any trace, so the map may be
                // empty.
                foreach (string listingString in listingStrings)
                {
                    FlashMapListing listing = FlashMapListing.ParsePofEntry(listingString);
                    if (listing != null)
                    {
                        map.Listings.Add(listing);
                    }
                }

                return map;
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld("Exception loading map data from POF file: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses one listing per line and skips lines that do not parse. There is no try/catch
        /// here, so errors reading the file reach the caller.
        /// </summary>
        public static FlashMap LoadFromMapFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            FlashMap map = new FlashMap(fileName);

            foreach (string line in File.ReadAllLines(fileName))
            {
                FlashMapListing listing = FlashMapListing.ParseFileLine(line);
                if (listing != null)
                {
                    map.Listings.Add(listing);
                }
            }

            return map;
        }

        /// <summary>
        /// Builds a single listing from 0 to the file length. Its Type is not set, so it keeps the
        /// enum's default value.
        /// </summary>
        public static FlashMap LoadFromBinFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            long length = new FileInfo(fileName).Length;
            FlashMap map = new FlashMap(fileName);
            map.listings.Add(new FlashMapListing
            {
                StartAddress = 0,
                EndAddress = (int)length,
                Name = "Entire Flash",
            });
            return map;
        }
    }

    /// <summary>
    /// One named flash region with its address range and the type inferred from its name.
    /// </summary>
    public class FlashMapListing
    {
        public string Name { get; set; }
        public int StartAddress { get; set; }
        public int EndAddress { get; set; }
        public FlashMapListingType Type { get; set; }

        /// <summary>
        /// EndAddress minus StartAddress. For POF listings EndAddress is the last byte, so this is
        /// one less than the byte count.
        /// </summary>
        public int Length
        {
            get
            {
                return this.EndAddress - this.StartAddress;
            }
        }

        /// <summary>
        /// Parses POF file entries in the format (name startAddress bitLength)
        /// </summary>
        public static FlashMapListing ParsePofEntry(string line)
        {
            // Returns null for an empty entry, for any count of space-separated fields other than
            // three, or for a non-hex address or length.
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }
            // Start character is the 'type' - we don't care about it.
            line = line.Remove(0, 1);

            // The first character has already been dropped, so "mFoo 1000 100" splits into "Foo",
            // "1000" and "100".
            string[] lineEntries = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (lineEntries == null || lineEntries.Length != 3)
            {
                return null;
            }
            int startAddress;
            // NumberStyles.HexNumber takes bare hex digits only; a "0x" prefix makes the parse
            // fail and the entry is rejected.
            if (!int.TryParse(lineEntries[1], NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out startAddress))
            {
                return null;
            }
            int lengthInBits;
            if (!int.TryParse(lineEntries[2], NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out lengthInBits))
            {
                return null;
            }

            // Bits are converted to bytes with integer division, so leftover bits are dropped. For
            // example, 0x100 bits at 0x1000 gives 32 bytes and EndAddress 0x101F.
            int lengthInBytes = lengthInBits / 8;
            int endAddress = startAddress + lengthInBytes - 1;

            return new FlashMapListing
            {
                Name = lineEntries[0].Trim(),
                StartAddress = startAddress,
                EndAddress = endAddress,
                Type = ParseType(lineEntries[0].Trim())
            };
        }

        /// <summary>
        /// Parses a tab-separated "name, start, end" line in hex. Unlike ParsePofEntry, the end
        /// address is taken as written. "Main\t0x0000\t0x7FFF" gives start 0 and end 0x7FFF.
        /// </summary>
        public static FlashMapListing ParseFileLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }

            line = line.Replace("\r", "").Replace("\n", "");
            string[] lineEntries = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (lineEntries == null || lineEntries.Length != 3)
            {
                return null;
            }
            int startAddress;
            // Lower-cases the value and strips every "0x", so both "0x7FFF" and "7fff" parse.
            if (!int.TryParse(lineEntries[1].Trim().ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out startAddress))
            {
                return null;
            }
            int endAddress;
            if (!int.TryParse(lineEntries[2].Trim().ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out endAddress))
            {
                return null;
            }
            return new FlashMapListing
            {
                Name = lineEntries[0].Trim(),
                StartAddress = startAddress,
                EndAddress = endAddress,
                Type = ParseType(lineEntries[0].Trim())
            };
        }
        /// <summary>
        /// Parses the type from the managed flash partition name.
        /// </summary>
        public static FlashMapListingType ParseType(string name)
        {
            // Matching ignores case, and the first test that matches wins: a name containing both
            // "default" and "cpld" becomes BackupFlash. A null name throws here.
            string lcName = name.ToLower();

            if (lcName.Contains("default"))
            {
                return FlashMapListingType.BackupFlash;
            }
            if (lcName.Contains("option_bits"))
            {
                return FlashMapListingType.OptionBits;
            }
            if (lcName.Contains("cpld"))
            {
                return FlashMapListingType.CPLD;
            }
            if (lcName.Contains("usb_hid_device"))
            {
                return FlashMapListingType.USB;
            }
            if (lcName.Contains("i210"))
            {
                return FlashMapListingType.Network;
            }
            if (lcName.Contains("logo"))
            {
                return FlashMapListingType.LogoImage;
            }
            // Any name matching none of the substrings is treated as main flash.
            return FlashMapListingType.MainFlash;
        }
    }
}
