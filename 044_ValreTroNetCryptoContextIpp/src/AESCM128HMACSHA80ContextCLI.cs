/*
 * Wraps a native AES counter-mode SRTP context with HMAC-SHA1 80-bit tags so managed code can
 * encrypt and authenticate packets. The constructor fills an input-parameter struct with fixed
 * sizes and the caller's rates, pins the master key and salt, then creates and starts the native
 * context with an optional trace queue handle. Crypt and the tag methods each pin the caller's
 * buffer only for the length of one native call. Dispose shuts the native context down and
 * releases the pins, guarded by a flag.
 */
using System;
using System.Runtime.InteropServices;
using ValreTro.Crypto.TalreDor;
using ValreTro.CppDiagnostics.LanviRia;

namespace ValreTro.Net.CryptoContext.Ipp
{
    public class AESCM128HMACSHA80ContextCLI : IContext
    {
        private byte[] masterKey;
        private byte[] masterSalt;
        /// <summary>
        /// The addresses of the pinned key and salt arrays are handed to Startup through the input
        /// params, and the handles stay allocated until Dispose, so those arrays cannot move for
        /// that whole time.
        /// </summary>
        private IntPtr pinnedMasterKeyPtr;
        private IntPtr pinnedMasterSaltPtr;
        private GCHandle pinnedMasterKey;
        private GCHandle pinnedMasterSalt;

        private AESCM128HMACSHA80ContextInputParams aesCipherInputParams;
        private AESCM128HMACSHA80Context aesCipher;

        private ulong sessionKeyDerivationRate;
        private ushort rocTransmissionRate;
        private int keySizeInBytes;
        private int authKeySizeInBytes;
        private int authTagSizeInBytes;
        private int keyStreamSizeInBytes;
        private ushort masterKeysLifetime;
        private ulong maxPacketIndex;

        public int KeySizeInBits()
        {
            // 128 bits, or 16 bytes of master key.
            return 128;
        }

        public int SaltSizeInBits()
        {
            // 112 bits, or 14 bytes of master salt.
            return 112;
        }

        public int AuthKeySizeInBits()
        {
            // 160 bits, or 20 bytes of authentication key.
            return 160;
        }

        public int AuthTagSizeInBits()
        {
            // 80 bits, so each tag takes 10 bytes.
            return 80;
        }

        public string Sdp()
        {
            // Key bytes come first, then salt bytes; with a 16-byte key and 14-byte salt this
            // gives 30 bytes, which Base64 turns into 40 characters.
            byte[] keyAndSalt = new byte[masterKey.Length + masterSalt.Length];
            Array.Copy(masterKey, 0, keyAndSalt, 0, masterKey.Length);
            Array.Copy(masterSalt, 0, keyAndSalt, masterKey.Length, masterSalt.Length);

            // The lifetime exponent is written as the literal 48, and KDR is the stored rate
            // printed as a full ulong.
            return string.Format("1 AES_CM_128_HMAC_SHA1_80 inline:{0}|2^{1}|0:0 KDR={2}",
                Convert.ToBase64String(keyAndSalt), 48, sessionKeyDerivationRate);
        }

        public AESCM128HMACSHA80ContextCLI(TraceQueue traceQueueCpp, byte[] masterKey, byte[] masterSalt,
            ulong sessionKeyDerivationRate, ushort rocTransmissionRate, ushort masterKeysLifetime)
        {
            this.masterKey = masterKey;
            this.masterSalt = masterSalt;
            this.sessionKeyDerivationRate = sessionKeyDerivationRate;

            // Shifting right by 3 divides by 8, turning 128, 160 and 80 bits into 16, 20 and 10
            // bytes.
            this.keySizeInBytes = KeySizeInBits() >> 3;
            this.keyStreamSizeInBytes = KeySizeInBits() >> 3;
            this.authKeySizeInBytes = AuthKeySizeInBits() >> 3;
            this.authTagSizeInBytes = AuthTagSizeInBits() >> 3;

            this.aesCipherInputParams = new AESCM128HMACSHA80ContextInputParams();
            this.aesCipherInputParams.m_authKeySizeInBits = (ushort)AuthKeySizeInBits();
            this.aesCipherInputParams.m_authTagSizeInBits = (ushort)AuthTagSizeInBits();           
            this.aesCipherInputParams.m_eSecureProtocolType = SecureRealtimeTransProtocolType.SECURE_REALTIME_TRANS_PROTOCOL;
            this.aesCipherInputParams.m_keySizeInBits = (ushort)KeySizeInBits();
            this.aesCipherInputParams.m_masterKeysLifetime = masterKeysLifetime;
            this.aesCipherInputParams.m_rocTransmissionRate = rocTransmissionRate;
            this.aesCipherInputParams.m_saltSizeInBits = (ushort)SaltSizeInBits();
            // The cast keeps only the low 32 bits of the rate, while Sdp prints the full 64-bit
            // value.
            this.aesCipherInputParams.m_sessionKeyDerivationRate = (uint)sessionKeyDerivationRate;

            // The arrays must be pinned before AddrOfPinnedObject is called, and the pointers are
            // copied into the params before Startup.
            this.pinnedMasterKey = GCHandle.Alloc(masterKey, GCHandleType.Pinned);
            this.pinnedMasterSalt = GCHandle.Alloc(masterSalt, GCHandleType.Pinned);
            this.pinnedMasterKeyPtr = pinnedMasterKey.AddrOfPinnedObject();
            this.pinnedMasterSaltPtr = pinnedMasterSalt.AddrOfPinnedObject();

            this.aesCipherInputParams.m_pMasterKey = this.pinnedMasterKeyPtr;
            this.aesCipherInputParams.m_pMasterSalt = this.pinnedMasterSaltPtr;

            // Without a trace queue, the native context receives a zero pointer.
            IntPtr pTrQ = IntPtr.Zero;
            if (traceQueueCpp != null)
            {
                pTrQ = traceQueueCpp.GetImpl();
            }
            aesCipher = new AESCM128HMACSHA80Context(pTrQ);
            // Startup reads the completed params, including the two pointers set just above, so it
            // has to come after every field is filled.
            aesCipher.Startup(this.aesCipherInputParams);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns a second Dispose, or the finalizer after an explicit Dispose, into a
            // no-op.
            if (!disposed)
            {
                aesCipher.Shutdown();
                if (pinnedMasterKey.IsAllocated)
                {
                    pinnedMasterKey.Free();
                }
                if (pinnedMasterSalt.IsAllocated)
                {
                    pinnedMasterSalt.Free();
                }

                disposed = true;
            }
        }

        ~AESCM128HMACSHA80ContextCLI()
        {
            Dispose(false);
        }

        public bool Crypt(byte[] input, int inputOffset, int inputLen, ulong packetIndex, uint SSRC)
        {
            // The native call gets the array's base address with the offset and length passed
            // separately, and the pin is released as soon as the call returns.
            GCHandle pinnedInput = GCHandle.Alloc(input, GCHandleType.Pinned);
            bool retVal = aesCipher.Crypt(pinnedInput.AddrOfPinnedObject(), (uint)inputOffset, (uint)inputLen,
                packetIndex, SSRC);
            pinnedInput.Free();

            return retVal;
        }

        public bool GenerateAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, uint roc,
            bool useRoc, ushort seqNo, int outputOffset)
        {
            GCHandle pinnedInput = GCHandle.Alloc(input, GCHandleType.Pinned);
            bool retVal = aesCipher.GenerateAuthTag(pinnedInput.AddrOfPinnedObject(), inputOffset, count, packetIndex,
                roc, useRoc, seqNo, outputOffset);
            pinnedInput.Free();
            
            return retVal;
        }

        public bool VerifyAuthTag(byte[] input, int inputOffset, int count, ulong packetIndex, ushort seqNo,
            ref uint roc, bool useRoc, int authTagOffset)
        {
            GCHandle pinnedInput = GCHandle.Alloc(input, GCHandleType.Pinned);
            // The caller's ref variable is passed as out, so its value on entry is not given to
            // the native call, which assigns roc.
            bool retVal = aesCipher.VerifyAuthTag(pinnedInput.AddrOfPinnedObject(), inputOffset, count, packetIndex,
                seqNo, out roc, useRoc, authTagOffset);
            pinnedInput.Free();

            return retVal;
        }

        public bool VerifySrtcpAuthTag(byte[] input, int inputOffset, int count, ref uint srtcpPacketIndex,
            int authTagOffset)
        {
            GCHandle pinnedInput = GCHandle.Alloc(input, GCHandleType.Pinned);
            // As with roc, srtcpPacketIndex is overwritten by the native call rather than read
            // from the caller.
            bool retVal = aesCipher.VerifySrtcpAuthTag(pinnedInput.AddrOfPinnedObject(), inputOffset, count, 
                out srtcpPacketIndex, authTagOffset);
            pinnedInput.Free();

            return retVal;
        }
    }
}
