using FENVAVEL.Logging;

namespace ValreTro.Net.CryptoContext
{
    /// <summary>
    /// Encryption context creator
    /// </summary>
    public class Arc4Context : IContext
    {
        private readonly byte[] _key;

        #region Constructors

        public Arc4Context(byte[] key)
        {
            _key = key;
        }

        #endregion

        #region Interface Methods of ICryptoContext

        public int AuthTagSizeInBits()
        {
            return 0;
        }

        /// <summary>
        /// Get SDP presentation.
        /// </summary>
        /// <returns></returns>
        public string Sdp()
        {
            // Return SDP presentation.
            return "1 ARC4";
        }

        public bool Crypt(byte[] input, int inputOffset, int inputLen, ulong packetIndex, uint SSRC)
        {
            // The key is stored but the payload is left as it is.
            return true;
        }

        public bool GenerateAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, uint roc, bool useRoc,
                                    ushort seqNo, int outputOffset)
        {
            return true;
        }

        public bool VerifyAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, ushort seqNo, ref uint roc,
                                  bool useRoc, int authTagOffset)
        {
            return true;
        }

        public bool VerifySrtcpAuthTag(byte[] input, int inputOffset, int count, ref uint srtcpPacketIndex,
                                       int authTagOffset)
        {
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Encryption context creator
    /// </summary>
    public class Arc4ContextFactory : ContextFactoryBase
    {
        #region Constructors

        public Arc4ContextFactory()
            : base("ARC4")
        {
        }

        #endregion

        #region Interface Methods of IContextCreator

        /// <param name="masterKey">The master key.</param>
        /// <param name="masterSalt">The master salt.</param>
        /// <param name="rocTransmissionRate">The Roc Transmission Rate.</param>
        /// <param name="sdp">The SDP presentation.</param>
        public override IContext Make(byte[] masterKey, byte[] masterSalt, ushort rocTransmissionRate, string[] sdp)
        {
            return new Arc4Context(masterKey);
        }

        #endregion
    }
}
