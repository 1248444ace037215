using System;
using FENVAVEL.Logging;

namespace Calrevel.Sys.FileSerializer
{
    /// <summary>
    /// Copies each successfully saved file to "&lt;file&gt;.bak". When the file is missing or cannot be
    /// loaded, the backup is loaded instead.
    /// </summary>
    public class BackupCreatingFileSerializer : IFileSerializer
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (BackupCreatingFileSerializer));

        private readonly IFileSerializer _fileSerializer;
        private readonly IFileIO _fileIo;

        public BackupCreatingFileSerializer(IFileSerializer fileSerializer, IFileIO fileIo)
        {
            _fileSerializer = fileSerializer;
            _fileIo = fileIo;
        }

        public bool DoesFileExist(string filename)
        {
            return _fileSerializer.DoesFileExist(filename) || _fileSerializer.DoesFileExist(GetBackupName(filename));
        }

        public void Save<T>(string filename, T item)
        {
            _fileSerializer.Save(filename, item);
            _fileIo.Copy(filename, GetBackupName(filename));
        }

        public T Load<T>(string filename)
        {
            try
            {
                return _fileSerializer.Load<T>(filename);
            }
            catch (Exception ex)
            {
                var backup = GetBackupName(filename);

                if (!_fileSerializer.DoesFileExist(backup))
                {
                    throw;
                }

                Log.Warn(ex, "Error loading {0}. Loading backup {1}.", filename, backup);

                return _fileSerializer.Load<T>(backup);
            }
        }

        private static string GetBackupName(string filename)
        {
            return filename + ".bak";
        }
    }
}
