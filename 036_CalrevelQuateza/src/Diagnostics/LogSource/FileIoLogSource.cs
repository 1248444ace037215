using System.Collections.Generic;
using Calrevel.Sys;

namespace Calrevel.Quateza.Diagnostics.LogSource
{
    /// <summary>
    /// The text of the log files with the given extension in one folder, keyed by file name.
    /// Clearing deletes them only if deleteFilesOnClear is set.
    /// </summary>
    internal class FileIoLogSource : ILogSource
    {
        private readonly GenerateLogData<string> _generateLogData;

        public FileIoLogSource(IFileIO fileIo, string fullFolder, string logFileExtension, bool deleteFilesOnClear)
        {
            _generateLogData = new GenerateLogData<string>(fileIo, fullFolder, logFileExtension, fileIo.Read, deleteFilesOnClear);
        }

        public IDictionary<string, string> GetLogs()
        {
            return _generateLogData.GetLogs();
        }

        public void ClearLogs()
        {
            _generateLogData.ClearLogs();
        }
    }
}
