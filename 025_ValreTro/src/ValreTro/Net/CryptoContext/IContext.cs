namespace ValreTro.Net.CryptoContext
{
    /// <summary>
    /// An SRTP/SRTCP cryptographic context: encrypts or decrypts the payload of a packet and
    /// generates or verifies its authentication tag.
    /// </summary>
    public interface IContext
    {
        /// <summary>
        /// Size of the authentication tag appended to each packet, 0 when none is appended.
        /// </summary>
        int AuthTagSizeInBits();

        /// <summary>
        /// The SDP presentation of the context (the value of an "a=crypto" attribute).
        /// </summary>
        string Sdp();

        /// <summary>
        /// Encrypts or decrypts (the same keystream XOR) input[inputOffset .. inputOffset + inputLen)
        /// in place.
        /// </summary>
        /// <param name="packetIndex">The SRTP packet index (ROC * 65536 + SEQ) or the SRTCP index.</param>
        /// <param name="SSRC">The synchronization source of the packet.</param>
        bool Crypt(byte[] input, int inputOffset, int inputLen, ulong packetIndex, uint SSRC);

        /// <summary>
        /// Computes the authentication tag over input[inputOffset .. inputOffset + count) (followed by
        /// the ROC when useRoc is set) and writes it to input[outputOffset].
        /// </summary>
        bool GenerateAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, uint roc, bool useRoc,
                             ushort seqNo, int outputOffset);

        /// <summary>
        /// Verifies the SRTP authentication tag at input[authTagOffset] over
        /// input[inputOffset .. inputOffset + count); roc receives the roll-over counter the tag was
        /// verified with.
        /// </summary>
        bool VerifyAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, ushort seqNo, ref uint roc,
                           bool useRoc, int authTagOffset);

        /// <summary>
        /// Verifies the SRTCP authentication tag at input[authTagOffset] over
        /// input[inputOffset .. inputOffset + count), whose last four bytes are the E flag and the SRTCP
        /// index; srtcpPacketIndex receives that index.
        /// </summary>
        bool VerifySrtcpAuthTag(byte[] input, int inputOffset, int count, ref uint srtcpPacketIndex,
                                int authTagOffset);
    }
}
