using System;
using FENVAVEL.Inputs.NetworkProjector;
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

        /// <summary>
        /// Zero: no authentication tag bytes are reserved in the packet.
        /// </summary>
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

        /// <summary>
        /// RC4 over the payload in place, each packet on its own: the cipher is keyed with the key
        /// followed by the packet index (8 bytes, most significant first), so a lost packet does
        /// not put the receiver out of step. The same call decrypts what it encrypted.
        /// </summary>
        public bool Crypt(byte[] input, int inputOffset, int inputLen, ulong packetIndex, uint SSRC)
        {
            byte[] key = _key ?? new byte[0];
            // Per-packet key length is the key length plus eight index bytes.
            var packetKey = new byte[key.Length + 8];
            Array.Copy(key, packetKey, key.Length);
            for (int i = 0; i < 8; i++)
            {
                // Appends the packet index big-endian after the key: index 0x0102 gives the eight
                // bytes 00 00 00 00 00 00 01 02, so every packet index yields a different
                // per-packet key.
                packetKey[key.Length + i] = (byte)(packetIndex >> (56 - 8 * i));
            }

            // A new cipher per packet: one keystream from the start for each packet key.
            var payload = new byte[inputLen];
            Array.Copy(input, inputOffset, payload, 0, inputLen);
            // Only the first inputLen bytes of the cipher output are written back; bytes outside
            // inputOffset to inputOffset + inputLen are left untouched.
            Array.Copy(new RC4().Encrypt(packetKey, payload), 0, input, inputOffset, inputLen);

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
            // The context is keyed with the master key alone; salt, ROC rate and SDP lines do not
            // affect it.
            return new Arc4Context(masterKey);
        }

        #endregion
    }
}
