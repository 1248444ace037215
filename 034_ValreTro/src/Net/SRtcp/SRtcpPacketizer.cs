using ValreTro.Net.CryptoContext;

namespace ValreTro.Net.SRtcp
{
    /// <summary>
    /// Turns RTCP packets into SRTCP packets (RFC 3711 3.4) in place. For a secure stream (any
    /// protection in the policy) everything after the first header and SSRC is encrypted when the
    /// policy says so, the E flag and 31-bit SRTCP index are appended, and then the
    /// authentication tag when the policy says so. Plain RTP streams get plain RTCP.
    /// </summary>
    public class SRtcpPacketizer
    {
        private const int IndexLength = 4;
        private const int UnencryptedLength = 8;

        private readonly IContext _context;
        private readonly CryptoPolicy _policy;
        private uint _srtcpIndex;

        public SRtcpPacketizer(IContext context, CryptoPolicy policy)
        {
            _context = context;
            _policy = policy;
        }

        private bool IsSecure
        {
            get { return _policy.HasAuthenticate() || _policy.HasSRTPCrypt() || _policy.HasSRTCPCrypt(); }
        }

        private int AuthTagSizeInBytes
        {
            get { return _policy.HasAuthenticate() ? _context.AuthTagSizeInBits() / 8 : 0; }
        }

        /// <summary>
        /// Bytes Packetize adds after the RTCP packet; the buffer needs this much room.
        /// </summary>
        public int ExtraBytes
        {
            get { return IsSecure ? IndexLength + AuthTagSizeInBytes : 0; }
        }

        /// <summary>
        /// Protects the RTCP packet in data[0..length); length grows by ExtraBytes.
        /// </summary>
        /// <returns>false when the context fails</returns>
        public bool Packetize(byte[] data, ref int length)
        {
            if (!IsSecure)
            {
                return true;
            }

            uint ssrc = (uint)((data[4] << 24) | (data[5] << 16) | (data[6] << 8) | data[7]);
            uint index = _srtcpIndex;
            _srtcpIndex = (_srtcpIndex + 1) & 0x7fffffff;

            bool encrypt = _policy.HasSRTCPCrypt();
            if (encrypt && !_context.Crypt(data, UnencryptedLength, length - UnencryptedLength, index, ssrc))
            {
                return false;
            }

            uint eAndIndex = (encrypt ? 0x80000000u : 0u) | index;
            data[length] = (byte)(eAndIndex >> 24);
            data[length + 1] = (byte)(eAndIndex >> 16);
            data[length + 2] = (byte)(eAndIndex >> 8);
            data[length + 3] = (byte)eAndIndex;
            length += IndexLength;

            int authTagSize = AuthTagSizeInBytes;
            if (authTagSize > 0)
            {
                if (!_context.GenerateAuthTag(data, 0, length, index, 0, false, 0, length))
                {
                    return false;
                }
                length += authTagSize;
            }

            return true;
        }
    }
}
