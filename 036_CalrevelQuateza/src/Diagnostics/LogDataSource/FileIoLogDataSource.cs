using System.Collections.Generic;
using Calrevel.Sys;

namespace Calrevel.Quateza.Diagnostics.LogDataSource
{
    /// <summary>
    /// The bytes of the files with the given extension in one folder (e.g. crash dumps), keyed by
    /// file name. Clearing deletes them only if deleteFilesOnClear is set.
    /// </summary>
    public class FileIoLogDataSource : ILogDataSource
    {
        private readonly GenerateLogData<byte[]> _generateLogData;

        public FileIoLogDataSource(IFileIO fileIo, string fullFolder, string logFileExtension, bool deleteFilesOnClear)
        {
            _generateLogData = new GenerateLogData<byte[]>(fileIo, fullFolder, logFileExtension, fileIo.ReadBytes, deleteFilesOnClear);
        }

        public IDictionary<string, byte[]> GetLogData()
        {
            return _generateLogData.GetLogs();
        }

        public void ClearLogData()
        {
            _generateLogData.ClearLogs();
        }
    }
}
