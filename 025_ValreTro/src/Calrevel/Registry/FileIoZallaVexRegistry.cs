/*
 * Hands out registry-style keys: most are stored as files in one folder through the supplied file
 * IO, while the serial number is read from the Windows registry. Each key property passes its own
 * name to a helper that builds the key on first use and caches it by that name, so later reads of
 * the same property return the same key object. Byte-array keys wrap a string file key with
 * converters between text and bytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Calrevel.Sys;
using Calrevel.Sys.Registry;
using Calrevel.Sys.Registry.RegistryKey;

namespace Calrevel.Registry
{
    public class FileIoZallaVexRegistry : IZallaVexRegistry
    {
        private readonly string _folder;
        private readonly IFileIO _fileIo;
        /// <summary>
        /// Values are held as object because keys of different generic types share this cache; they
        /// are cast back on lookup.
        /// </summary>
        private readonly IDictionary<string, object> _keys;
        /// <summary>
        /// Used only for SerialNumber.
        /// </summary>
        private readonly Win32PartialZallaVexRegistry _win32Registry;

        public FileIoZallaVexRegistry(
            string folder, IFileIO fileIo)
        {
            _folder = folder;
            _fileIo = fileIo;
            _keys = new Dictionary<string, object>();
            _win32Registry = new Win32PartialZallaVexRegistry();
        }

        public IRegistryKey<string> SerialNumber { get { return _win32Registry.SerialNumber; } }

        public IRegistryKey<bool> ResetOnNextStartUp { get { return GetKey<bool>(); } }

        public IRegistryKey<int> RestartCount { get { return GetKey<int>(); } }

        public IRegistryKey<bool> DisableWriteFilterAttempted { get { return GetKey<bool>(); } }

        public IRegistryKey<bool> IsDhcp { get { return GetKey<bool>(); } }

        public IRegistryKey<byte[]> NodeMac { get { return GetByteArrayKey(); } }

        public IRegistryKey<bool> IsUp { get { return GetKey<bool>(); } }

        public IRegistryKey<string> IPv4AddressString { get { return GetKey<string>(); } }

        public IRegistryKey<string> DefaultGatewayString { get { return GetKey<string>(); } }

        public IRegistryKey<string> DnsServerString { get { return GetKey<string>(); } }

        public IRegistryKey<string> SubnetMaskString { get { return GetKey<string>(); } }

        public IRegistryKey<bool> IsDhcpNetwork2 { get { return GetKey<bool>(); } }

        public IRegistryKey<byte[]> NodeMacNetwork2 { get { return GetByteArrayKey(); } }

        public IRegistryKey<bool> IsUpNetwork2 { get { return GetKey<bool>(); } }

        public IRegistryKey<string> IPv4AddressStringNetwork2 { get { return GetKey<string>(); } }

        public IRegistryKey<string> DefaultGatewayStringNetwork2 { get { return GetKey<string>(); } }

        public IRegistryKey<string> DnsServerStringNetwork2 { get { return GetKey<string>(); } }

        public IRegistryKey<string> SubnetMaskStringNetwork2 { get { return GetKey<string>(); } }

        /// <summary>
        /// The compiler fills name with the calling property's name, so RestartCount gets a file
        /// key named "RestartCount". A name must always be asked for with the same T, or the cast
        /// on a cache hit throws.
        /// </summary>
        private IRegistryKey<T> GetKey<T>([CallerMemberName] string name = null)
        {
            object key;
            if (_keys.TryGetValue(name, out key)) return (IRegistryKey<T>)key;

            var fileKey = MakeFileKey<T>(name);

            // Reached only on a cache miss, so Add never meets a name that is already present.
            _keys.Add(name, fileKey);

            return fileKey;
        }

        private IRegistryKey<byte[]> GetByteArrayKey([CallerMemberName] string name = null)
        {
            object key;
            if (_keys.TryGetValue(name, out key)) return (IRegistryKey<byte[]>)key;

            // Both converters use Encoding.Default, the system's default code page.
            Func<byte[], string> load = d =>
            {
                var dataS = System.Text.Encoding.Default.GetString(d);
                return dataS;
            };

            Func<string, byte[]> save = s =>
            {
                var sBytes = System.Text.Encoding.Default.GetBytes(s);
                return sBytes;
            };

            // The stored value is a string under the property's name, for example "NodeMac".
            var fileKey = MakeFileKey<string>(name);

            // The wrapper, not the string key, is cached, so later hits cast to
            // IRegistryKey<byte[]> as expected.
            var mKey = new CustomParserRegistryKey<byte[]>(load, save, fileKey);

            _keys.Add(name, mKey);

            return mKey;
        }


        /// <summary>
        /// Every file key shares one folder and file IO; only the name tells them apart.
        /// </summary>
        private FileRegistryKey<T> MakeFileKey<T>(string name)
        {
            return new FileRegistryKey<T>(name, _folder, _fileIo);
        }
    }

}
