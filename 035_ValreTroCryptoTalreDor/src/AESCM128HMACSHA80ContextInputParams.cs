using System;

namespace ValreTro.Crypto.TalreDor
{
    /// <summary>
    /// Parameters of AESCM128HMACSHA80Context.Startup: sizes in bits, the master key and salt (addresses of
    /// pinned buffers), the key derivation rate, the ROC transmission rate and the master key lifetime
    /// (as a power of two).
    /// </summary>
    public struct AESCM128HMACSHA80ContextInputParams
    {
        public ushort m_keySizeInBits;
        public ushort m_saltSizeInBits;
        public ushort m_authKeySizeInBits;
        public ushort m_authTagSizeInBits;
        public SecureRealtimeTransProtocolType m_eSecureProtocolType;
        public ushort m_masterKeysLifetime;
        public ushort m_rocTransmissionRate;
        public uint m_sessionKeyDerivationRate;
        public IntPtr m_pMasterKey;
        public IntPtr m_pMasterSalt;
    }
}
