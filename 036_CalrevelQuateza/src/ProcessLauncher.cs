/*
 * Starts an executable on a dedicated thread and starts it again each time it exits, until the
 * supplied predicate returns false or the restart limit is reached. The path is resolved against
 * the application's base directory plus an optional subfolder; an empty folder means the program
 * sits next to the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FENVAVEL.Logging;

namespace Calrevel.Quateza
{
    public class ProcessLauncher
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.ProcessLauncer");
        private int _restartCount;

        private string Exe { get; set; }
        private string Folder { get; set; }
        private Func<bool> ShouldKeepRunning { get; set; }


        public ProcessLauncher(string exeToRun, Func<bool> shouldKeepRunning)
            : this(exeToRun, string.Empty, shouldKeepRunning)
        {          
        }

        public ProcessLauncher(string exeToRun, string folderLocation,  Func<bool> shouldKeepRunning)
        {
            Exe = exeToRun;
            Folder = folderLocation;
            ShouldKeepRunning = shouldKeepRunning;
            MaxRestarts = int.MaxValue;
            Log.Debug("Created with exeToRun: {0} folderLocation:{1}", Exe, Folder);
        }

        /// <summary>
        /// A value of zero or less removes the limit; the default of int.MaxValue is in practice
        /// unlimited too.
        /// </summary>
        public int MaxRestarts { get; set; }

        public void Run()
        {
            // The thread is not marked as background, so the process does not end while this loop
            // is still running.
            var launcher = new Thread(() =>
            {
                var location = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Folder);
                var path = Path.Combine(location, Exe);
                _restartCount = 0;
                Log.Debug("Running " + path);

                // Both conditions are checked only between launches, never while the child is
                // running. Example: with MaxRestarts 3 the program is launched three times, at
                // counts 0, 1 and 2.
                while (ShouldKeepRunning() && (MaxRestarts <= 0 || _restartCount < MaxRestarts))
                {
                    try
                    {
                        var p = new Process();
                        p.StartInfo.FileName = path;
                        p.StartInfo.WorkingDirectory = location;
                        p.StartInfo.Verb = "runas";
                        p.Start();
                        p.WaitForExit();
                        Thread.Sleep(3000);
                        // Only a normal exit counts toward MaxRestarts; a failed start is logged
                        // and retried after five seconds without counting.
                        _restartCount++;
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex, "Exception thrown while running {0}.", path);
                        Thread.Sleep(5000);
                    }
                }
                Log.Debug("ShouldKeepRunning() returned false or we reached MaxRestarts. We are done.");
            });
            launcher.Name = string.Format("ProcessLauncher for {0}", Exe);
            launcher.Start();
        }
    }
}
