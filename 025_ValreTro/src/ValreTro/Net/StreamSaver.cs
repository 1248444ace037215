using System;
using System.IO;
using System.Threading;
using FENVAVEL.Logging;

namespace ValreTro.Net
{
    /// <summary>
    /// Appends the media a sender or receiver handles to a file when RtpOptions.SaveMeetingStream
    /// is enabled; does nothing otherwise. The file, "prefix_name_yyyyMMdd_HHmmss_n.raw" in the
    /// configured folder (n counts the savers of the process), is made on the first Save.
    /// </summary>
    public class StreamSaver
    {
        private readonly SaveMeetingStreamOptions _options;
        private readonly string _name;
        private readonly object _lock = new object();
        private readonly TraceQueue Log;
        private static int _count;
        private FileStream _file;

        public StreamSaver(RtpOptions rtpOptions, string name)
        {
            Log = new TraceQueue(this);
            _options = rtpOptions == null ? null : rtpOptions.SaveMeetingStream;
            _name = name;
        }

        public void Save(byte[] data)
        {
            if (_options == null || !_options.Enabled || data == null)
            {
                return;
            }

            lock (_lock)
            {
                try
                {
                    if (_file == null)
                    {
                        Directory.CreateDirectory(_options.Folder);
                        string fileName = string.Format("{0}_{1}_{2:yyyyMMdd_HHmmss}_{3}.raw", _options.FileNamePrefix, _name, DateTime.Now,
                                                        Interlocked.Increment(ref _count));
                        _file = new FileStream(Path.Combine(_options.Folder, fileName), FileMode.Create, FileAccess.Write, FileShare.Read);
                    }

                    _file.Write(data, 0, data.Length);
                    _file.Flush();
                }
                catch (Exception ex)
                {
                    // saving is a debugging aid; the stream goes on without it
                    Log.Log(ex);
                }
            }
        }
    }
}
