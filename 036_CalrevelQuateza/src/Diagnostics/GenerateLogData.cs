/*
 * Reads or deletes every file in one folder whose name ends with a given extension, using a
 * caller-supplied reader to turn each file into a T. GetLogs and ClearLogs both rescan the folder
 * on each call through GetAllLogFileNames, so they see files added after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calrevel.Sys;

namespace Calrevel.Quateza.Diagnostics
{
    internal class GenerateLogData<T>
    {
        private readonly IFileIO _fileIo;
        private readonly string _fullFolder;
        private readonly string _logFileExtension;
        private readonly Func<string, T> _readData;
        private readonly bool _deleteFilesOnClear;

        public GenerateLogData(IFileIO fileIo, string fullFolder, string logFileExtension, Func<string, T> readData, bool deleteFilesOnClear)
        {
            _fileIo = fileIo;
            _fullFolder = fullFolder;
            _logFileExtension = logFileExtension;
            _readData = readData;
            _deleteFilesOnClear = deleteFilesOnClear;
        }

        public IDictionary<string, T> GetLogs()
        {
            var logData = new Dictionary<string, T>();

            foreach (var filename in GetAllLogFileNames())
            {
                // A file that fails to read is left out of the result instead of aborting the
                // whole collection.
                try
                {
                    logData.Add(filename, _readData(filename));
                }
                catch (Exception)
                {
                    //not worried about failure here, shouldn't affect functionality
                }
            }

            return logData;
        }

        public void ClearLogs()
        {
            // When the flag is false, clearing does nothing and the files remain.
            if (!_deleteFilesOnClear) return;

            foreach (var filename in GetAllLogFileNames()) _fileIo.Delete(filename);
        }

        private IEnumerable<string> GetAllLogFileNames()
        {
            return _fileIo
                .GetAllFilesInFolder(_fullFolder)
                .Where(f => f.EndsWith(_logFileExtension));
        }
    }
}
