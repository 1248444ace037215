/*
 * Holds the machine-bound part of a licence (MAC address, disk serial, processor ID, creation and
 * expiry dates) and the steps to package, unpack and verify licence files. On the issuing side,
 * GenerateLicensePackage saves the options as XML, signs the bytes with DSA and zips XML plus
 * signature into an AES-encrypted License_<ip>.lic whose password is the licensed MAC. On the
 * licensed machine, ProcessLicenseFile extracts every .lic in the licence path, then
 * LoadLicenseFile verifies the signature, loads the XML into this instance and matches it against
 * local hardware and the expiry date. Subclasses add options through CopyFrom and the
 * enable/disable hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using System.Management;
using Calrevel.Diagnostics;
using System.Net.NetworkInformation;
using SolviVio.Properties;

namespace SolviVio
{
    /// <summary>
    /// Concrete subclasses need a public parameterless constructor, because Clone invokes one by
    /// reflection and XmlSerializer builds instances of this.GetType().
    /// </summary>
    [Serializable]
    public abstract class LicensedOptions : ICloneable
    {
        #region Fields

        /// <summary>
        /// RSA public key in .NET XML key format, exposed read-only through FilePublicKey.
        /// </summary>
        private static string filePublicKey = "<RSAKeyValue><Modulus>spLrETTMLZn2CPSYdr85Kc4t2deGeRXcUzl8+V6f9Ht2m2d5fGjRzopExIaZK1gjGMZnH/6sAc6fTkovUVT+aRQE4fTfYxPnfSNEalyv/bF2clLYCHR95Bn1jOAvGU7c8fEgMgdWZR5spTSo5S34Fe2FdT4K7diHAIYPHwt5btk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// DSA public key in XML key format. LoadLicenseFile verifies the .hsh signature with it,
        /// so packages must be signed with the matching private key passed to
        /// GenerateLicensePackage.
        /// </summary>
        private static string signaturePublicKey = "<DSAKeyValue><P>gzJBZbuX7s7UfiC13aXNhxRM10oaI+BsP/X7Jv2ccL+asFPvxQEBTsoy+HyIbALCut9KwDB1YmeV9oOOPgp5+gMxvezlVge8zzgIoNESochCeCzdjfiEIkK44P36rojjGqsFFPAjuk7pFHeeyxTftQbvHyd9aReW5wOh4uJG9ns=</P><Q>kEJBOt/8k6sEKiiiVfwhtWtfqbE=</Q><G>KA8Rf6mxyLE4Oc5Jzp6E+gWvlu+2tIV5BaSZiKJkuTlkHdxKEfULnA590V/eGiPGqv3zMM1JUQ0WoTHWDU/SZFLb4atelxfx+oQZFHsJg0SrgM+JbuL114Vrvd2DwfZg+9+F1zW8EhEqPdqGcr+r2rp400V1uk2KcJ3Hq0Ciaxc=</G><Y>IanSpRV5Lx4Fl7nhLaY6zjAVFkCx6AXD4XzsweNlF6P3zhgoPzAw/bnXYVwhcxjvoUDqO+wOHZqyrhZ4CGqHaVM0LfWg+IaFd2XHvlavJPeyKU4Thwd+7AyUmwfyQplQqcwSciSsWUCMc6bFJ8OZkyYkrrB1ntnzuf8mhpCBDV8=</Y><J>6NHHGCuxvo2Xi70/W055SzZ1ECJRMjjQEIUCreg5agKmWu//rZ7+qwxoHbkGy3Ix00n4n2faoq/Uqk+on2K5WkgzgxurzQbgdSaAhIXRNEUDuS6f5PspCwVyMHWvN//NKDy9MPdl6Wc0P4Ka</J><Seed>0Q2mHPCgd5UdjWU91UEOEXFMzlM=</Seed><PgenCounter>Ig==</PgenCounter></DSAKeyValue>";
        /// <summary>
        /// Cache shared by all instances. It is filled by GetFirstLocalIPAddress on the first
        /// successful lookup and kept afterwards.
        /// </summary>
        private static string localIPAddress;

        #region License File Data

        /// <summary>
        /// Takes the drive root of the system folder path, such as "C:\" ("/" where there is no
        /// system folder, as under Mono), as the default place to look for licence files.
        /// </summary>
        private static string licensePath = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar);
        /// <summary>
        /// Package files with this extension are extracted by ProcessLicenseFile and name-parsed by
        /// GetTargetServerAddress.
        /// </summary>
        private static string licensePackageExtension = ".lic";
        /// <summary>
        /// Fixed entry names inside every package. Extraction writes them directly into
        /// licensePath, which is where LoadLicenseFile looks for them.
        /// </summary>
        private static string licenseFile = "LicenseOptions.xml";
        private static string licenseSignature = "LicenseOptions.hsh";

        /// <summary>
        /// These are serialised with the options and compared with the running machine in
        /// LoadLicenseFile. The MAC also serves as the package password.
        /// </summary>
        private string macAddress;
        private string hardDriveSerial;
        private string processorSerial;

        /// <summary>
        /// Defaults to construction time; loading a file replaces it with the stored value through
        /// CopyFrom.
        /// </summary>
        private DateTime creationDate = DateTime.Now;
        /// <summary>
        /// Stays DateTime.MinValue unless set or loaded, which makes LicenseIsExpired true.
        /// </summary>
        private DateTime expirationDate;

        #endregion

        #endregion

        #region Constructors

        public LicensedOptions()
        {
        }

        #endregion

        #region Public License Options Processing Methods

        /// <summary>
        /// Returns false if there is a failure in the validation or license process
        /// </summary>
        /// <returns></returns>
        public bool ProcessLicenseFile(bool loadVirtualOptions)
        {
            // Virtual mode switches on every option without reading files or checking hardware,
            // and always reports success.
            if (loadVirtualOptions)
            {
                this.EnableAllLicenseOptions();
                return true;
            }

            // Process License Pack if it is there
            foreach (string licenseFile in Directory.GetFiles(licensePath, "*" + licensePackageExtension))
            {
                // Each package's result is ignored. A bad package is only logged, and loading
                // continues with whatever licence files already sit in the licence path.
                this.UnpackLicenseFile(licenseFile);
            }

            // Load License File
            return this.LoadLicenseFile();
        }

        /// <summary>
        /// Returns true only when the archive was extracted and then renamed to .old.
        /// </summary>
        private bool UnpackLicenseFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                TraceQueue.Trace("Unable to unpack license package, because specificied package file does not exist",
                    TracingLevel.Warning, this);
                return false;
            }

            try
            {
                // Unpack Files and place into the license path
                
                // Set Xceed Licenses
                LicensedOptions.SetXceedLicenses();

                // Decompress Files from License Package
                DiskFile licenseFiles = new DiskFile(fileName);
                ZipArchive licenseArchive = new ZipArchive(licenseFiles);
                // The password is the first MAC from GetMacAddresses, or empty when none is found.
                // Extraction only works if this equals the MAC the package was encrypted with in
                // GenerateLicensePackage.
                licenseArchive.DefaultDecryptionPassword = LicensedOptions.GetMacAddress();
                licenseArchive.CopyFilesTo(new DiskFolder(licensePath), true, true);
                
                // Rename .lic file to .old so we don't continually process the file
                string oldName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".old");
                // Renaming keeps the next ProcessLicenseFile run from extracting the package
                // again; for example, License_10_0_0_5.lic becomes License_10_0_0_5.old. An
                // earlier .old file is deleted first because File.Move fails when the target
                // exists.
                if (File.Exists(oldName))
                    File.Delete(oldName);
                File.Move(fileName, oldName);

                // success
                return true;
            }
            catch (Exception ex)
            {
                // Failed to load license
                TraceQueue.Trace("Exception unpacking license file: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when signature, hardware and expiry checks all pass. Every failure
        /// disables all options through the finally block.
        /// </summary>
        private bool LoadLicenseFile()
        {
            string licenseFileName = Path.Combine(licensePath, licenseFile);
            string licenseSigFileName = Path.Combine(licensePath, licenseSignature);
            // default it to false, since we want to unload the license file if we are not returning true
            bool success = false;
            try
            {
                // Load License File
                if (!File.Exists(licenseFileName))
                {
                    TraceQueue.Trace("License file not found", TracingLevel.Warning, this);
                    return false;
                }

                if (!File.Exists(licenseSigFileName))
                {
                    TraceQueue.Trace("License signature not found", TracingLevel.Warning, this);
                    return false;
                }

                // Read Data
                byte[] licenseFileBytes = File.ReadAllBytes(licenseFileName);
                byte[] signatureBytes = File.ReadAllBytes(licenseSigFileName);

                // validate License 
                DSACryptoServiceProvider provider = new DSACryptoServiceProvider();
                provider.FromXmlString(signaturePublicKey);
                // The signature covers the raw file bytes and is checked before parsing, so any
                // change to the XML, even whitespace, fails verification.
                if (!provider.VerifyData(licenseFileBytes, signatureBytes))
                {
                    TraceQueue.Trace("Failed to validate license file.", TracingLevel.Warning, this);
                    return false;
                }

                // Load deserialises into a new object and copies it here through the virtual
                // CopyFrom. Subclass options are therefore already populated when the hardware
                // checks below run, and a later failure resets them.
                if (!this.Load(licenseFileName))
                {
                    // Failed to load the file it self
                    TraceQueue.Trace("Failed to load license file after validation.", TracingLevel.Error, this);
                    return false;
                }

                // Compare Environement with License Information
                if (!LicensedOptions.GetMacAddresses().Contains(this.macAddress))
                {
                    // The licensed MAC only has to equal one local interface's MAC, compared
                    // case-sensitively. If GetMacAddresses returned null, the Contains call throws
                    // and the catch block handles it.
                    this.LogLicenseDifference("MAC", this.macAddress, string.Join(",", LicensedOptions.GetMacAddresses().ToArray()));
                    // Mac Address Matches Any interface
                    return false;
                }

                // The disk serial and processor ID comparisons ignore case. Two nulls compare
                // equal, while null against a value does not.
                if (string.Compare(this.hardDriveSerial, LicensedOptions.GetHardDriveSerial(), true) != 0)
                {
                    this.LogLicenseDifference("HD SN", this.hardDriveSerial, LicensedOptions.GetHardDriveSerial());
                    return false;
                }

                if (string.Compare(this.processorSerial, LicensedOptions.GetProcessorID(), true) != 0)
                {
                    this.LogLicenseDifference("Processor SN", this.processorSerial, LicensedOptions.GetProcessorID());
                    return false;
                }

                // Check for expiration just as a last resort, since it requires reading application configuration objects from the system
                if (this.LicenseIsExpired)
                {
                    // License is no longer valid, disable all options
                    TraceQueue.Trace("License file has expired, all licensed options will be disabled.", TracingLevel.Warning, this);
                    // The finally block disables again because success is still false; both calls
                    // reset the same options.
                    this.DisableAllLicenseOptions();
                    return false;
                }

                // success is set only here. Every other return, and any exception, leaves it
                // false, so options copied in by Load are never left enabled after a failed check.
                success = true;
                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception loading license file: " + ex.Message, TracingLevel.Error, this);
                success = false;
                return false;
            }
            finally
            {
                if (!success)
                    this.DisableAllLicenseOptions();
            }
        }

        /// <summary>
        /// Expected is the value from the licence file and actual is what this machine reports.
        /// </summary>
        private void LogLicenseDifference(string name, object expected, object actual)
        {
            TraceQueue.Trace(
                    string.Format("License file {0} value does not match the current hardware environment.  Expected: '{1}' Actual '{2}'.",
                    name, expected, actual), TracingLevel.Warning, this);
        }

        /// <summary>
        /// Forces all of the options to be updated based on the current hardware environment.
        /// </summary>
        public void SetFromHardwareSignature()
        {
            // Builds a fresh signature from this computer's WMI and network data and takes its
            // MAC, disk and processor values.
            this.SetFromHardwareSignature(LicensedOptions.GenerateHardwareSignature());
        }

        /// <summary>
        /// Forces all of the options to be set based on a provided hardware signature.
        /// </summary>
        public void SetFromHardwareSignature(LicenseHardwareInformation hardwareSignature)
        {
            // Only the three hardware fields change; dates and subclass options are untouched.
            this.hardDriveSerial = hardwareSignature.HardDriveSerial;
            this.macAddress = hardwareSignature.MACAddress;
            this.processorSerial = hardwareSignature.ProcessorSerial;
        }

        #endregion

        #region Private License/License File Methods

        /// <summary>
        /// Must run before any Xceed object is used, so both the unpack and package paths call it
        /// first. The keys are read from the project resources.
        /// </summary>
        private static void SetXceedLicenses()
        {
            // Set Xceed Licensings
            Xceed.Compression.Licenser.LicenseKey = Resources.XceedCompressionLicenseKey;

            Xceed.Zip.Licenser.LicenseKey = Resources.XceedZipLicenseKey;

            Xceed.FileSystem.Licenser.LicenseKey = Resources.XceedFileSystemLicenseKey;
        }

        /// <summary>
        /// Creates a hardware signature from this computer.
        /// </summary>
        /// <returns></returns>
        public static LicenseHardwareInformation GenerateHardwareSignature()
        {
            // IPAddress comes from the process-wide cache of the first local IPv4 address.
            LicenseHardwareInformation retVal = new LicenseHardwareInformation()
            {
                MACAddresses = GetMacAddresses(),
                HardDriveSerial = GetHardDriveSerial(),
                IPAddress = GetIPAddress(),
                ProcessorSerial = GetProcessorID()
            };

            return retVal;
        }

        /// <summary>
        /// Writes a LicenseRequest for one customer and any number of hardware signatures,
        /// including zero, replacing an existing file. Returns false on a null customer or any
        /// exception.
        /// </summary>
        public static bool GenerateLicenseRequest(
            string fileName, LicenseCustomerInformation customerInfo, params LicenseHardwareInformation[] hardware)
        {
            try
            {
                if (customerInfo == null)
                {
                    TraceQueue.Trace("Failed to generate customer license request becuase customer information is null",
                        TracingLevel.Warning);
                    return false;
                }

                if (File.Exists(fileName))
                    File.Delete(fileName);

                LicenseRequest license = new LicenseRequest(customerInfo, hardware);

                return license.Save(fileName);
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception generating license request: " + ex.Message, TracingLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns the full path of the new package in the temp folder, or null on failure. An
        /// incomplete hardware signature throws instead of returning null.
        /// </summary>
        public static string GenerateLicensePackage(
            string serverIP, LicensedOptions options, DSACryptoServiceProvider signatureProvider)
        {
            if (!options.IsHardwareSignatureDefined)
            {
                throw new InvalidOperationException("Required hardware signature is not defined in license options object.");
            }

            // Temporary license file is used for when we initially save the xml file
            string xmlLicenseFile = Path.GetTempFileName();
            // This is the temp file used to hold the signature data
            string signatureDataFile = Path.GetTempFileName();

            // All three temp files are created before the try so the finally block can delete
            // whichever remain. On success the archive has already been moved to its final name,
            // so only the package survives.
            string compressedFileName = Path.GetTempFileName();
            try
            {
                // Generate zip and signature files on the server for compression
                LicensedOptions.SetXceedLicenses();
                if (!options.Save(xmlLicenseFile))
                {
                    TraceQueue.Trace("Failed to save license file", TracingLevel.Error);
                    return null;
                }

                // Create signature file
                byte[] mergedBytes = File.ReadAllBytes(xmlLicenseFile);
                // Signs the exact saved XML bytes that LoadLicenseFile later verifies against the
                // embedded DSA public key.
                byte[] signature = signatureProvider.SignData(mergedBytes, 0, mergedBytes.Length);
                File.WriteAllBytes(signatureDataFile, signature);

                // Path.GetTempFileName has already created an empty file on this path, so it is
                // removed before the archive is created there.
                if (File.Exists(compressedFileName))
                    File.Delete(compressedFileName);

                DiskFile compressedFile = new DiskFile(compressedFileName);

                // Compress File Files
                compressedFile.Create();
                ZipArchive licenseArchive = new ZipArchive(compressedFile);
                licenseArchive.DefaultCompressionLevel = CompressionLevel.Level9;
                licenseArchive.DefaultEncryptionMethod = EncryptionMethod.WinZipAes;
                // The licensed MAC is the password, while the unpacking side uses its own first
                // listed MAC. Extraction therefore only succeeds when the licensed MAC is the
                // first one GetMacAddresses returns on the target.
                licenseArchive.DefaultEncryptionPassword = options.macAddress;

                DiskFile licenseFile = new DiskFile(xmlLicenseFile);
                FileSystemItem copiedFile = licenseFile.CopyTo(licenseArchive, true);
                // Renames the entry from the random temp name to the fixed name LoadLicenseFile
                // expects; the signature entry below is renamed the same way.
                copiedFile.Name = LicensedOptions.licenseFile;

                DiskFile sigFile = new DiskFile(signatureDataFile);
                copiedFile = sigFile.CopyTo(licenseArchive, true);
                copiedFile.Name = LicensedOptions.licenseSignature;

                // Compressed File(s) Created... Save to a final destination
                string finalFileName = LicensedOptions.GenerateLicensePackageFileName(serverIP);

                finalFileName = Path.Combine(Path.GetDirectoryName(compressedFileName), finalFileName);

                if (File.Exists(finalFileName))
                    File.Delete(finalFileName);

                File.Move(compressedFileName, finalFileName);
                return finalFileName;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception generating license package: " + ex.Message, TracingLevel.Error);
                return null;
            }
            finally
            {
                // Ensure we do not have file pointer issues
                if (File.Exists(xmlLicenseFile))
                    File.Delete(xmlLicenseFile);

                if (File.Exists(signatureDataFile))
                    File.Delete(signatureDataFile);

                if (File.Exists(compressedFileName))
                    File.Delete(compressedFileName);
            }
        }

        /// <summary>
        /// Attempts to parse an IP address from the provided file name
        /// </summary>
        /// <param name="licensePackageFile"></param>
        /// <returns></returns>
        public static IPAddress GetTargetServerAddress(string licensePackageFile)
        {
            // Only a name ending in .lic, checked case-insensitively, is considered. Every digit
            // in the whole string is collected, including digits in any directory part.
            try
            {
                // Ensure File Name is Populated
                if (string.IsNullOrEmpty(licensePackageFile))
                    return null;

                // Ensure License Package Extension is .lic
                if (string.Compare(Path.GetExtension(licensePackageFile), licensePackageExtension, true) != 0)
                    return null;

                // Of the format: License_###_###_###_###.lic
                StringBuilder addressBuilder = new StringBuilder();
                bool isNum = false;
                foreach (char c in licensePackageFile)
                {
                    if (c == '_' && isNum != false)
                    {
                        addressBuilder.Append('.');
                    }
                    else if (char.IsNumber(c))
                    {
                        addressBuilder.Append(c);
                        isNum = true;
                    }
                }

                IPAddress targetAddress;
                if (IPAddress.TryParse(addressBuilder.ToString(), out targetAddress))
                    return targetAddress;

                return null;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception parsing license file name: " + ex.Message, TracingLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// The caller's string, not the parsed address, is used with dots replaced by underscores.
        /// Any input IPAddress.TryParse rejects, including null, gets the fixed unknown name.
        /// </summary>
        public static string GenerateLicensePackageFileName(string serverIP)
        {
            // License_{0}.lic
            IPAddress ip;
            if (IPAddress.TryParse(serverIP, out ip))
                return string.Format("License_{0}.lic", serverIP.Replace('.', '_'));
            else
                return "License_<Unknown>.lic";
        }

        #endregion

        #region License Properties

        /// <summary>
        /// Gets the Public Key used to encrypt file(s)
        /// </summary>
        public static string FilePublicKey { get { return LicensedOptions.filePublicKey; } }

        /// <summary>
        /// Gets the Public Key used to encrypt/verify the signature.
        /// </summary>
        public static string SignaturePublicKey { get { return LicensedOptions.signaturePublicKey; } }

        /// <summary>
        /// Gets the Path used to find license file
        /// </summary>
        public static string LicensePath { get { return LicensedOptions.licensePath; } set { LicensedOptions.licensePath = value; } }

        /// <summary>
        /// Gets the license package extension
        /// </summary>
        public static string LicensePackageExtension { get { return LicensedOptions.licensePackageExtension; } }

        /// <summary>
        /// Gets the name of the license file
        /// </summary>
        public static string LicenseFile { get { return LicensedOptions.licenseFile; } }

        /// <summary>
        /// Gets the name of the license signature file
        /// </summary>
        public static string LicenseSignature { get { return LicensedOptions.licenseSignature; } }

        /// <summary>
        /// True only when MAC, disk serial and processor ID are all non-empty;
        /// GenerateLicensePackage requires this.
        /// </summary>
        public bool IsHardwareSignatureDefined
        {
            get { return !string.IsNullOrEmpty(this.macAddress)
                && !string.IsNullOrEmpty(this.hardDriveSerial)
                && !string.IsNullOrEmpty(this.processorSerial); }
        }

        public string MACAddress { get { return this.macAddress; } set { this.macAddress = value; } }

        public string HardDriveSerial { get { return this.hardDriveSerial; } set { this.hardDriveSerial = value; } }

        public string ProcessorSerial { get { return this.processorSerial; } set { this.processorSerial = value; } }

        public DateTime ExpirationDate { get { return this.expirationDate; } set { this.expirationDate = value; } }

        /// <summary>
        /// Compared against local time; with the default MinValue expiration this is always true.
        /// </summary>
        public bool LicenseIsExpired { get { return DateTime.Now > this.expirationDate; } }

        public DateTime CreationDate { get { return this.creationDate; } set { this.creationDate = value; } }

        #endregion

        #region Hard Data Gathering Methods

        protected static string GetProcessorID()
        {
            // Reads the ProcessorID of the first processor object WMI returns.
            return LicensedOptions.ExecuteWMIQuery("SELECT ProcessorID FROM WIN32_Processor", "ProcessorID");
        }

        protected static string GetHardDriveSerial()
        {
            // Uses the first Win32_PhysicalMedia object and trims padding around the serial.
            string result = LicensedOptions.ExecuteWMIQuery("SELECT * FROM Win32_PhysicalMedia", "SerialNumber");
            if (result != null)
                return result.Trim();

            return result;
        }

        protected static string GetIPAddress()
        {
            return LicensedOptions.GetFirstLocalIPAddress();
        }

        /// <summary>
        /// Returns one IPv4 address per active Ethernet or Wi-Fi interface, in enumeration order,
        /// or an empty array on exception.
        /// </summary>
        protected static string[] GetLocalIPAddressList()
        {
            List<NetworkInterfaceType> interfaceTypes = new List<NetworkInterfaceType>()
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.FastEthernetFx,
                NetworkInterfaceType.FastEthernetT,
                NetworkInterfaceType.GigabitEthernet,
                NetworkInterfaceType.Wireless80211
            };

            try
            {
                List<string> addresses = new List<string>();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    if (!interfaceTypes.Contains(nic.NetworkInterfaceType))
                        continue;

                    if (nic.Description.Contains("Microsoft Windows Mobile Remote Adapter"))
                        continue;

                    IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null)
                        continue;

                    // Only the first IPv4 unicast address of each interface is taken, and
                    // interfaces with no IPv4 address are skipped.
                    UnicastIPAddressInformation ip = props.UnicastAddresses.FirstOrDefault(
                        ip1 => ip1.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ip == null)
                        continue;

                    addresses.Add(ip.Address.ToString());
                }

                return addresses.ToArray();
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception getting local addresses: " + ex.Message);
                return new string[] { };
            }
        }

        protected static string GetFirstLocalIPAddress()
        {
            // Once a non-empty address is cached it is returned for the rest of the process. When
            // no address is found nothing is cached, so the next call tries again.
            if (string.IsNullOrEmpty(localIPAddress))
            {
                string[] localIPs = LicensedOptions.GetLocalIPAddressList();
                if (localIPs == null || localIPs.Length == 0)
                    return null;

                localIPAddress = localIPs[0];
            }

            return localIPAddress;
        }

        /// <summary>
        /// Returns an empty string when no MAC is found or the lookup failed.
        /// </summary>
        protected static string GetMacAddress()
        {
            List<string> addresses = LicensedOptions.GetMacAddresses();
            if (addresses == null || addresses.Count == 0)
                return string.Empty;

            return addresses[0];
        }

        protected static List<string> GetMacAddresses()
        {
            // Unlike the IP list, wireless adapters are excluded, and the up/down state is not
            // checked, so a disconnected wired adapter still counts.
            List<NetworkInterfaceType> interfaceTypes = new List<NetworkInterfaceType>()
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.FastEthernetFx,
                NetworkInterfaceType.FastEthernetT,
                NetworkInterfaceType.GigabitEthernet
            };

            try
            {
                List<string> addresses = new List<string>();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!interfaceTypes.Contains(nic.NetworkInterfaceType))
                        continue;

                    if (nic.Description.Contains("Microsoft Windows Mobile Remote Adapter"))
                        continue;

                    if (nic.IsReceiveOnly)
                        continue;

                    PhysicalAddress address = nic.GetPhysicalAddress();
                    if (address == null)
                        continue;

                    // PhysicalAddress.ToString gives hex digits without separators, so
                    // 00-11-22-AA-BB-CC becomes 001122AABBCC. Licence files must store the MAC in
                    // that form to match.
                    addresses.Add(address.ToString());
                }

                // Duplicates are dropped and first-seen order is kept. On exception the result is
                // null rather than an empty list.
                return addresses.Distinct().ToList();
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception getting local addresses: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Convert.ToString turns a null property value into an empty string. So null, with a
        /// warning, only comes back when no object was found or an exception occurred.
        /// </summary>
        protected static string ExecuteWMIQuery(string queryText, string propertyToReturn)
        {
            string propertyValue = null;
            try
            {
                ManagementObject retVal = LicensedOptions.ExecuteWMIQuery(queryText);
                if (retVal != null)
                {
                    propertyValue = Convert.ToString(retVal.Properties[propertyToReturn].Value);
                }

                if (propertyValue == null)
                    TraceQueue.Trace("Failed to obtain property '" + propertyToReturn + "' for license check",
                        TracingLevel.Warning);
            }
            catch
            {
                TraceQueue.Trace("Exception processing license request for property: " + propertyToReturn,
                    TracingLevel.Error);
            }

            return propertyValue;
        }

        /// <summary>
        /// Runs the query in the default WMI scope and returns the first non-null object, or null
        /// when there is none.
        /// </summary>
        protected static ManagementObject ExecuteWMIQuery(string queryText, bool retryOnError = true)
        {
            try
            {
                ManagementScope scope = new ManagementScope();
                ObjectQuery query = new ObjectQuery(queryText);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection queryCollection = searcher.Get();
                foreach (ManagementObject collection in queryCollection)
                {
                    if (collection != null)
                        return collection;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // On a COM failure the first call retries up to three times, sleeping 10 seconds
                // before each try. The nested calls pass false so they never retry themselves,
                // which bounds the wait at 30 seconds plus query time. After three failed retries
                // control falls through to return null.
                if (retryOnError)
                {
                    // If an operation was aborted, then wait and retry
                    for (int retryCount = 0; retryCount < 3; retryCount++)
                    {
                        TraceQueue.Trace("COMException encountered while running WMI Query.  Will wait and retry",
                            TracingLevel.Information);

                        // Wait 10 seconds and try again
                        Thread.Sleep(TimeSpan.FromSeconds(10));

                        // Try again
                        ManagementObject retryCall = LicensedOptions.ExecuteWMIQuery(queryText, false);

                        if (retryCall == null)
                        {
                            TraceQueue.Trace("Failed to obtain requested value after retry attempt " + (retryCount + 1),
                                TracingLevel.Warning);
                        }
                        else
                        {
                            TraceQueue.Trace("Successfully obtained value after WMI retry attempt " + (retryCount + 1),
                                TracingLevel.Information);
                            return retryCall;
                        }
                    }
                }
                else
                {
                    TraceQueue.Trace("COMException encountered while running WMI Query." + ex.Message, 
                        TracingLevel.Warning);
                    return null;
                }
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception executing WMI Query: " + ex.Message, TracingLevel.Warning);
            }

            return null;
        }

        /// <summary>
        /// Called by LoadLicenseFile whenever loading fails; an implementation resets every option.
        /// </summary>
        protected abstract void DisableAllLicenseOptions();

        /// <summary>
        /// Called by ProcessLicenseFile in virtual mode.
        /// </summary>
        protected abstract void EnableAllLicenseOptions();

        #endregion

        #region Load/Save Methods

        public bool Save(Stream stream)
        {
            try
            {
                // The runtime type is serialised, so subclass properties are written too.
                XmlSerializer serializer = new XmlSerializer(this.GetType());
                XmlWriter xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings()
                {
                    Indent = true,
                    Encoding = Encoding.UTF8
                });

                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from writing
                // xsi/xsd namespace declarations.
                ns.Add(string.Empty, string.Empty);

                serializer.Serialize(xmlWriter, this, ns);
                // The stream is closed here only when serialisation succeeded.
                stream.Close();
                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception saving license file: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        public bool Save(string fileName)
        {
            try
            {
                // Deleting first matters because File.OpenWrite does not truncate. Writing a
                // shorter document over a longer file would otherwise leave stale trailing bytes.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                FileStream stream = File.OpenWrite(fileName);
                return this.Save(stream);
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception saving license file: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        public bool Load(Stream stream)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(this.GetType());
                // Deserialises as this object's runtime type, so the XML root must match it. The
                // values are then copied in, and the caller keeps its own reference.
                LicensedOptions options = (LicensedOptions)serializer.Deserialize(stream);
                this.CopyFrom(options);
                stream.Close();
                return true;
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception loading license file: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        public bool Load(string fileName)
        {
            try
            {
                // A missing file is reported as false rather than as an exception from OpenRead.
                if (!File.Exists(fileName))
                {
                    TraceQueue.Trace("Specified license file does not exist", TracingLevel.Error, this);
                    return false;
                }

                FileStream stream = File.OpenRead(fileName);
                return this.Load(stream);
            }
            catch (Exception ex)
            {
                TraceQueue.Trace("Exception loading license file: " + ex.Message, TracingLevel.Error, this);
                return false;
            }
        }

        #endregion

        // Allows Data Transfer for inherited classes
        public virtual void CopyFrom(LicensedOptions source)
        {
            // A null source leaves everything unchanged.
            if (source == null)
                return;

            this.hardDriveSerial = source.hardDriveSerial;
            this.macAddress = source.macAddress;
            this.processorSerial = source.processorSerial;
            this.expirationDate = source.expirationDate;
            this.creationDate = source.creationDate;
        }

        /// <summary>
        /// Copies only the three hardware fields; the dates are untouched, and hardware must not be
        /// null.
        /// </summary>
        public virtual void CopyFrom(LicenseHardwareInformation hardware)
        {
            this.hardDriveSerial = hardware.HardDriveSerial;
            this.macAddress = hardware.MACAddress;
            this.processorSerial = hardware.ProcessorSerial;
        }

        /// <summary>
        /// Strings are compared ordinally with == and dates by their ticks, so creation times that
        /// differ by a fraction of a second are unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            LicensedOptions options = obj as LicensedOptions;
            if (options == null)
                return false;

            if (options.hardDriveSerial != this.hardDriveSerial)
                return false;

            if (options.macAddress != this.macAddress)
                return false;

            if (options.processorSerial != this.processorSerial)
                return false;

            if (options.expirationDate != this.expirationDate)
                return false;

            if (options.creationDate != this.creationDate)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Creates a new instance of the runtime type and copies into it through the virtual
        /// CopyFrom, so subclass fields come along. A subclass with no public parameterless
        /// constructor makes Invoke fail.
        /// </summary>
        public virtual object Clone()
        {
            Type[] args = new Type[0];
            var c = this.GetType().GetConstructor(args);
            LicensedOptions retVal = (LicensedOptions)c.Invoke(null);
            retVal.CopyFrom(this);
            return retVal;
        }
    }
}
