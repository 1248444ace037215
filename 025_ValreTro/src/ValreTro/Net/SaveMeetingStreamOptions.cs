namespace ValreTro.Net
{
    /// <summary>
    /// Whether media streams are saved to files, in which folder, and the first part of the
    /// file names.
    /// </summary>
    public class SaveMeetingStreamOptions
    {
        public SaveMeetingStreamOptions(bool enabled, string folder, string fileNamePrefix)
        {
            Enabled = enabled;
            Folder = folder;
            FileNamePrefix = fileNamePrefix;
        }

        public bool Enabled { get; private set; }

        public string Folder { get; private set; }

        public string FileNamePrefix { get; private set; }
    }
}
