using ValreTro.Net.CryptoContext;

namespace ValreTro.Net.SRtp
{
    /// <summary>
    /// Turns received SRTP packets back into RTP packets (RFC 3711 3.3) in place: the packet
    /// index is worked out from the sequence number and the rollover counter (Appendix A), the
    /// authentication tag is checked and cut off, and the payload is decrypted, each when the
    /// policy says so.
    /// </summary>
    public class SRtpDepacketizer
    {
        private readonly IContext _context;
        private readonly CryptoPolicy _policy;

        // rollover counter and highest sequence number received so far
        private uint _roc;
        private int _highestSequenceNumber = -1;

        public SRtpDepacketizer(IContext context, CryptoPolicy policy)
        {
            _context = context;
            _policy = policy;
        }

        /// <summary>
        /// Unprotects the packet in data[0..length). On success length becomes the length of the
        /// RTP packet; when the packet is too short or fails authentication it becomes 0 and the
        /// packet is to be dropped.
        /// </summary>
        public bool Depacketize(byte[] data, ref int length)
        {
            int authTagSize = _policy.HasAuthenticate() ? _context.AuthTagSizeInBits() / 8 : 0;
            int rtpLength = length - authTagSize;
            int headerLength = HeaderLength(data, rtpLength);
            if (headerLength < 0 || headerLength > rtpLength)
            {
                length = 0;
                return false;
            }

            ushort sequenceNumber = (ushort)((data[2] << 8) | data[3]);
            uint ssrc = (uint)((data[8] << 24) | (data[9] << 16) | (data[10] << 8) | data[11]);

            uint roc = GuessRoc(sequenceNumber);

            if (authTagSize > 0)
            {
                ulong guessedIndex = ((ulong)roc << 16) | sequenceNumber;
                if (!_context.VerifyAuthTag(data, 0, rtpLength, guessedIndex, sequenceNumber, ref roc, true, rtpLength))
                {
                    length = 0;
                    return false;
                }
            }

            ulong packetIndex = ((ulong)roc << 16) | sequenceNumber;

            if (_policy.HasSRTPCrypt() &&
                !_context.Crypt(data, headerLength, rtpLength - headerLength, packetIndex, ssrc))
            {
                length = 0;
                return false;
            }

            // only an authenticated (or unprotected) packet moves the counters on
            if (_highestSequenceNumber < 0 || roc > _roc)
            {
                _roc = roc;
                _highestSequenceNumber = sequenceNumber;
            }
            else if (roc == _roc && sequenceNumber > _highestSequenceNumber)
            {
                _highestSequenceNumber = sequenceNumber;
            }

            length = rtpLength;
            return true;
        }

        /// <summary>
        /// The rollover counter the sender most likely used for this sequence number (RFC 3711
        /// Appendix A).
        /// </summary>
        private uint GuessRoc(ushort sequenceNumber)
        {
            if (_highestSequenceNumber < 0)
            {
                return _roc;
            }

            if (_highestSequenceNumber < 32768)
            {
                return sequenceNumber - _highestSequenceNumber > 32768 && _roc > 0 ? _roc - 1 : _roc;
            }

            return _highestSequenceNumber - 32768 > sequenceNumber ? _roc + 1 : _roc;
        }

        /// <summary>
        /// Length of the RTP header: fixed part, CSRC list and header extension (RFC 3550 5.1,
        /// 5.3.1); -1 when the packet is shorter than its header.
        /// </summary>
        internal static int HeaderLength(byte[] data, int length)
        {
            if (length < 12)
            {
                return -1;
            }

            int headerLength = 12 + 4 * (data[0] & 0x0f);
            if ((data[0] & 0x10) != 0)
            {
                if (length < headerLength + 4)
                {
                    return -1;
                }
                headerLength += 4 + 4 * ((data[headerLength + 2] << 8) | data[headerLength + 3]);
            }

            return headerLength > length ? -1 : headerLength;
        }
    }
}
