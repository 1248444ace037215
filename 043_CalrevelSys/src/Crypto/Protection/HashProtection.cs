using System;
using FENVAVEL.Logging;

namespace Calrevel.Sys.Crypto.Protection
{
    /// <summary>
    /// Saves the item with the serializer and writes a salted hash of the saved file's text (plus
    /// the item's extra text) to "&lt;file&gt;.hash". TryLoad fails when either file is missing or the
    /// hash does not match.
    /// </summary>
    public class HashProtection<T> : IProtection<T>
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (HashProtection<T>));

        private readonly IFileSerializer _fileSerializer;
        private readonly IFileIO _fileIo;
        private readonly IHashAlgorithm _hashAlgorithm;
        private readonly ISalt _salt;
        private readonly Func<T, string> _extraHashInput;

        public HashProtection(IFileSerializer fileSerializer, IFileIO fileIo, IHashAlgorithm hashAlgorithm, ISalt salt, Func<T, string> extraHashInput)
        {
            _fileSerializer = fileSerializer;
            _fileIo = fileIo;
            _hashAlgorithm = hashAlgorithm;
            _salt = salt;
            _extraHashInput = extraHashInput;
        }

        public void Protect(T item, string itemFileLocation)
        {
            _fileSerializer.Save(itemFileLocation, item);
            _fileIo.Write(GetHashFile(itemFileLocation), MakeHash(itemFileLocation, item));
        }

        public bool TryLoad(string itemFileLocation, out T item)
        {
            item = default(T);

            try
            {
                var hashFile = GetHashFile(itemFileLocation);

                if (!_fileIo.DoesFileExist(itemFileLocation) || !_fileIo.DoesFileExist(hashFile))
                {
                    Log.Warn("{0} or its hash is missing", itemFileLocation);
                    return false;
                }

                var loaded = _fileSerializer.Load<T>(itemFileLocation);

                if (MakeHash(itemFileLocation, loaded) != _fileIo.Read(hashFile))
                {
                    Log.Warn("Hash of {0} does not match", itemFileLocation);
                    return false;
                }

                item = loaded;
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error loading {0}", itemFileLocation);
                return false;
            }
        }

        private string MakeHash(string itemFileLocation, T item)
        {
            return _hashAlgorithm.Hash(_fileIo.Read(itemFileLocation) + _extraHashInput(item), _salt.GetSalt());
        }

        private static string GetHashFile(string itemFileLocation)
        {
            return itemFileLocation + ".hash";
        }
    }
}
