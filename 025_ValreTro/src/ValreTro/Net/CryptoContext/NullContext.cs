/*
 * Implements IContext without doing any work, and ContextFinder returns it when there is no crypto
 * attribute or no matching factory. It reports a zero-bit auth tag and an empty SDP string. Every
 * crypt, tag generation and verification call returns true without touching the buffer or changing
 * its ref arguments.
 */
namespace ValreTro.Net.CryptoContext
{
    public class NullContext : IContext
    {
        public int AuthTagSizeInBits()
        {
            return 0;
        }

        public string Sdp()
        {
            return string.Empty;
        }

        public bool Crypt(byte[] input, int inputOffset, int inputLen, ulong packetIndex, uint SSRC)
        {
            // Do nothing with it
            return true;
        }

        public bool GenerateAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, uint roc, bool useRoc, ushort seqNo, int outputOffset)
        {
            // Do nothing with it
            return true;
        }

        public bool VerifyAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, ushort seqNo, ref uint roc, bool useRoc, int authTagOffset)
        {
            // Do nothing with it
            return true;
        }

        public bool VerifySrtcpAuthTag(byte[] input, int inputOffset, int count, ref uint srtcpPacketIndex, int authTagOffset)
        {
            // Do nothing with it
            return true;
        }
    }
}
