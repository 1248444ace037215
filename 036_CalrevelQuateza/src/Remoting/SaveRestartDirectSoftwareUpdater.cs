/*
 * Performs a one-shot self-update: the new software bytes are written to a fixed save file and the
 * application is then asked to restart. GetUpdateLock acts as a test-and-set latch, so only the
 * first caller ever receives true. Update does not check the latch itself, so callers are expected
 * to win GetUpdateLock before calling it.
 */
using ConejoCore;
using Calrevel.Sys;

namespace Calrevel.Quateza.Remoting
{
    internal class SaveRestartDirectSoftwareUpdater : IDirectSoftwareUpdater
    {
        private readonly string _saveFile;
        private readonly IFileIO _fileIo;
        private readonly IAppExiter _appExiter;
        /// <summary>
        /// Set once by GetUpdateLock and never cleared, so after the first successful claim every
        /// later claim returns false for the lifetime of this object.
        /// </summary>
        private bool _updateStarted;

        private readonly object _updateLock;

        public SaveRestartDirectSoftwareUpdater(string saveFile, IFileIO fileIO, IAppExiter appExiter)
        {
            _saveFile = saveFile;
            _fileIo = fileIO;
            _appExiter = appExiter;
            _updateStarted = false;
            _updateLock = new object();
        }

        /// <summary>
        /// only allows one thread to call update
        /// </summary>
        public bool GetUpdateLock()
        {
            // The lock makes the check and the set a single step, so two threads racing here
            // cannot both see false.
            lock (_updateLock)
            {
                if (_updateStarted) return false;

                _updateStarted = true;
                return true;
            }
        }

        public void Update(byte[] newSoftware)
        {
            // The file is written before the restart is requested, so the restarted process can
            // find the new software at _saveFile.
            _fileIo.Write(_saveFile, newSoftware);

            // do not set `_updateStarted` to false, because any updates after this will fail

            _appExiter.RestartThisApplication();
        }
    }
}
