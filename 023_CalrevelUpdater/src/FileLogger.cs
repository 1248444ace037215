using System;
using System.Diagnostics;
using System.IO;

namespace Calrevel.Updater
{
    internal static class FileLogger
    {
        /// <summary>
        /// Appends one line per call and never throws, because any failure to open or write the
        /// file is swallowed. The type label is padded to 14 characters so messages line up; for
        /// example "(Error)" becomes "(Error)" followed by 7 spaces.
        /// </summary>
        public static void Log(string logFile, EventLogEntryType messageType, string message)
        {
            const int CHARACTER_PADDING = 12;

            try
            {
                using (StreamWriter logFileWriter = File.AppendText(logFile))
                {
                    DateTime now = DateTime.Now;
                    string formattedMessageType = string.Format("({0})", messageType).PadRight(CHARACTER_PADDING + 2);
                    logFileWriter.WriteLine("{0} {1} {2} - {3}", now.ToShortDateString(), now.ToLongTimeString(), formattedMessageType, message);
                }
            }
            catch (Exception)
            {
                //We don't want to rethrow here because then we're basically Marty McFly in back to the future having an exception logging an exception:p
                //We hope this was the only log file (and not also the event log) we were writing to
            }
        }

        /// <summary>
        /// Once the file reaches 1 MiB (1048576 bytes), it is renamed to name_old.ext; for example
        /// out.log becomes out_old.log. This leaves at most one current file and one old file. A
        /// missing file or a smaller file is left alone.
        /// </summary>
        public static void KeepLogFileSizeInCheck(string logfile)
        {
            const int ONE_MEGABYTE = 1048576;
            try
            {
                if (!File.Exists(logfile))
                {
                    return;
                }

                FileInfo fileInfo = new FileInfo(logfile);
                if (fileInfo.Length < ONE_MEGABYTE)
                {
                    return;
                }

                string newoutlog = Path.Combine(Path.GetDirectoryName(logfile) ?? string.Empty, string.Format("{0}_old{1}", Path.GetFileNameWithoutExtension(logfile), Path.GetExtension(logfile)));
                //Now we delete any old outlogs and replace it with the current outlog
                if (File.Exists(newoutlog))
                {
                    // File.Move throws if the destination exists, so the previous old file has to
                    // go first.
                    File.Delete(newoutlog);
                }
                
                File.Move(logfile, newoutlog);
            }
            catch (Exception exception)
            {
                //Something went awry with the out log, not a huge deal though, don't want that to mess with our application
                AppStart.DefaultAppStart.Log(exception, "Something bad happened in the KeepLogFileSizeInCheck() method.");
            }
        }
    }
}
