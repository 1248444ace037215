namespace ValreTro.Net
{
    /// <summary>
    /// Settings shared by every RTP sender and receiver of the program.
    /// </summary>
    public class RtpOptions
    {
        public RtpOptions(RtpEncryptionOptions rtpEncryption)
        {
            RtpEncryption = rtpEncryption;
        }

        public RtpEncryptionOptions RtpEncryption { get; private set; }

        /// <summary>
        /// Whether and where the media streams are also written to files (see StreamSaver).
        /// </summary>
        public SaveMeetingStreamOptions SaveMeetingStream { get; set; }
    }
}
