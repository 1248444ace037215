/*
 * Restarts the computer through IAppExiter when TraceQueue reports an OutOfMemoryException or a
 * logged message containing out-of-memory text. RestartWhenOutOfMemoryExceptionIsWrittenToLog
 * subscribes to the static logging events, and the compiler binds each event to the
 * CheckForOutOfMemory overload that fits its signature.
 */
namespace Calrevel.Quateza
{
    using System;

    using FENVAVEL.Logging;

    internal class TraceQueueOutOfMemoryWatcher
    {
        private IAppExiter AppExiter { get; set; }

        public TraceQueueOutOfMemoryWatcher(IAppExiter appExiter)
        {
            AppExiter = appExiter;
        }

        public void RestartWhenOutOfMemoryExceptionIsWrittenToLog()
        {
            TraceQueue.ExceptionLogged += CheckForOutOfMemory;
            TraceQueue.ErrorMessageLogged += CheckForOutOfMemory;
            TraceQueue.UnknownMessageLogged += CheckForOutOfMemory;

            TraceQueue.ExceptionLogged += CheckForOutOfMemory;
            TraceQueue.ErrorMessageLogged += CheckForOutOfMemory;
            TraceQueue.UnknownMessageLogged += CheckForOutOfMemory;
        }

        private void CheckForOutOfMemory(Exception ex)
        {
            if (ex is OutOfMemoryException)
            {
                Restart();
            }
        }

        private void CheckForOutOfMemory(string message)
        {
            if ((message.Contains("Insufficient memory to continue the execution of the program.")) || (message.Contains("OutOfMemoryException")))
            {
                Restart();
            }
        }
        
        private void Restart()
        {
            // The log is flushed before the restart so that pending entries are written out.
            TraceQueue.Flush();
            TraceQueue.Flush();
            AppExiter.RestartComputer();
        }
    }
}
