using ValreTro.Net.CryptoContext;

namespace ValreTro.Net.SRtp
{
    /// <summary>
    /// Turns RTP packets into SRTP packets (RFC 3711 3.1) in place: the payload is encrypted
    /// with the crypto context when the policy says so, then the authentication tag over header,
    /// payload and rollover counter is appended when the policy says so.
    /// </summary>
    public class SRtpPacketizer
    {
        private readonly IContext _context;
        private readonly CryptoPolicy _policy;

        // rollover counter: how many times the 16-bit sequence number has wrapped
        private uint _roc;
        private int _lastSequenceNumber = -1;

        public SRtpPacketizer(IContext context, CryptoPolicy policy)
        {
            _context = context;
            _policy = policy;
        }

        /// <summary>
        /// Bytes the authentication tag adds to each packet; the buffer given to Packetize needs
        /// this much room after the packet.
        /// </summary>
        public int AuthTagSizeInBytes
        {
            get { return _policy.HasAuthenticate() ? _context.AuthTagSizeInBits() / 8 : 0; }
        }

        /// <summary>
        /// Whether the stream is secure RTP (any encryption or authentication in the policy).
        /// </summary>
        public bool IsSecure
        {
            get { return _policy.HasAuthenticate() || _policy.HasSRTPCrypt() || _policy.HasSRTCPCrypt(); }
        }

        /// <summary>
        /// The value of the SDP "crypto" attribute (RFC 4568) that lets a receiver make the
        /// matching context: the context's own description and a session parameter for each
        /// protection the policy leaves out. Empty for plain RTP.
        /// </summary>
        public string Sdp()
        {
            string sdp = _context.Sdp();
            if (string.IsNullOrEmpty(sdp) || !IsSecure)
            {
                return string.Empty;
            }

            if (!_policy.HasSRTPCrypt())
                sdp += " UNENCRYPTED_SRTP";
            if (!_policy.HasSRTCPCrypt())
                sdp += " UNENCRYPTED_SRTCP";
            if (!_policy.HasAuthenticate())
                sdp += " UNAUTHENTICATED_SRTP";
            return sdp;
        }

        /// <summary>
        /// Protects the RTP packet in data[0..length); length grows by AuthTagSizeInBytes.
        /// </summary>
        /// <returns>false when the context fails</returns>
        public bool Packetize(byte[] data, ref int length)
        {
            ushort sequenceNumber = (ushort)((data[2] << 8) | data[3]);
            uint ssrc = (uint)((data[8] << 24) | (data[9] << 16) | (data[10] << 8) | data[11]);

            if (_lastSequenceNumber >= 0 && sequenceNumber < _lastSequenceNumber)
            {
                _roc++;
            }
            _lastSequenceNumber = sequenceNumber;

            ulong packetIndex = ((ulong)_roc << 16) | sequenceNumber;

            if (_policy.HasSRTPCrypt())
            {
                int headerLength = SRtpDepacketizer.HeaderLength(data, length);
                if (!_context.Crypt(data, headerLength, length - headerLength, packetIndex, ssrc))
                {
                    return false;
                }
            }

            int authTagSize = AuthTagSizeInBytes;
            if (authTagSize > 0)
            {
                if (!_context.GenerateAuthTag(data, 0, length, packetIndex, _roc, true, sequenceNumber, length))
                {
                    return false;
                }
                length += authTagSize;
            }

            return true;
        }
    }
}
