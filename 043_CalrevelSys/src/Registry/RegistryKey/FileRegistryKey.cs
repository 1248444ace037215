using System;
using System.Globalization;
using System.IO;

namespace Calrevel.Sys.Registry.RegistryKey
{
    /// <summary>
    /// A registry value kept as text in the file "&lt;folder&gt;\&lt;name&gt;".
    /// </summary>
    public class FileRegistryKey<T> : IRegistryKey<T>
    {
        private readonly string _file;
        private readonly IFileIO _fileIo;

        public FileRegistryKey(string name, string folder, IFileIO fileIo)
        {
            _file = Path.Combine(folder, name);
            _fileIo = fileIo;
        }

        public bool Exists()
        {
            return _fileIo.DoesFileExist(_file);
        }

        public T Read()
        {
            return (T) Convert.ChangeType(_fileIo.Read(_file), typeof (T), CultureInfo.InvariantCulture);
        }

        public void Write(T value)
        {
            _fileIo.Write(_file, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public void Delete()
        {
            _fileIo.Delete(_file);
        }
    }
}
