/*
 * Saves and loads a SystemConfig at the fixed config path through a hash-based protection object.
 * Both Protect and TryLoad go through the Protection property. On first use it builds the
 * protection object, filling any unset override with SystemFileIO and an XmlFileSerializer, and
 * then caches it.
 */
using Calrevel.Sys.Crypto;
using Calrevel.Sys.Crypto.Protection;
using Calrevel.Sys.Crypto.Salt;
using Calrevel.Sys.FileIO;
using Calrevel.Sys.FileSerializer;


namespace Calrevel.Sys.Config
{
    public class SystemConfigProtection
    {
        /// <summary>
        /// Set the overrides before the first Protect or TryLoad call, because once the protection
        /// object is cached, later changes have no effect.
        /// </summary>
        public IFileIO FileIoOverride { get; set; }
        public IFileSerializer FileSerializerOverride { get; set; }

        private IProtection<SystemConfig> _protection;
        private IProtection<SystemConfig> Protection { get { return LoadProtection(); } }


        public SystemConfigProtection()
        {
            _protection = null;
        }

        public void Protect(SystemConfig systemConfig)
        {
            Protection.Protect(systemConfig, this.GetFilename());
        }

        public bool TryLoad(out SystemConfig systemConfig)
        {
            return Protection.TryLoad(this.GetFilename(), out systemConfig);
        }

        private IProtection<SystemConfig> LoadProtection()
        {
            if (_protection == null)
            {
                if (FileIoOverride == null)
                {
                    FileIoOverride = new SystemFileIO();
                }
                if (FileSerializerOverride == null)
                {
                    FileSerializerOverride = new XmlFileSerializer(FileIoOverride);
                }
                // The protection combines the serializer, the file I/O, a SHA-512 algorithm, a
                // NetworkMacSalt and a selector that returns the config's Product as text.
                _protection = new HashProtection<SystemConfig>(FileSerializerOverride, FileIoOverride, new Calrevel.Sys.Crypto.HashAlgorithm.Sha512HashAlgorithm(), new NetworkMacSalt(), sc => sc.Product.ToString());
            }
            return _protection;
        }

        private string GetFilename()
        {
            return SystemConfigFileLocation.FullFileLocation;
        }
    }
}
