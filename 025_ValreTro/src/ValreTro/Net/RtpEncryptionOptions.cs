using ValreTro.Net.CryptoContext;

namespace ValreTro.Net
{
    /// <summary>
    /// SRTP settings: the crypto context finder that reads a stream's SDP "crypto" line, and the
    /// master key, salt and ROC transmission rate the contexts are made with.
    /// </summary>
    public class RtpEncryptionOptions
    {
        public RtpEncryptionOptions(bool encrypt, ContextFinder contextFinder)
        {
            Encrypt = encrypt;
            ContextFinder = contextFinder;
        }

        /// <summary>
        /// Whether meeting traffic is to be encrypted.
        /// </summary>
        public bool Encrypt { get; private set; }

        public ContextFinder ContextFinder { get; private set; }

        public byte[] MasterKey { get; set; }

        public byte[] MasterSalt { get; set; }

        public ushort RocTransmissionRate { get; set; }
    }
}
