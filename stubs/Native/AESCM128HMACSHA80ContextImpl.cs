// Stand-in for the native C++ class AESCM128HMACSHA80ContextImpl (the SRTP AES-CM-128 /
// HMAC-SHA1-80 cipher behind 035 ValreTro.Crypto.TalreDor.AESCM128HMACSHA80Context).
// The native object lives in memory from Module1.@new; it holds a GCHandle to the managed
// AESCM128HMACSHA80ContextState that does the RFC 3711 work. Module1.anf releases the handle,
// Module1.delete the memory.
using System;
using System.Runtime.InteropServices;

public unsafe struct AESCM128HMACSHA80ContextImpl
{
    private IntPtr m_hState;

    /// <summary>
    /// Derives the session keys from the master key and salt. Memory from @new is not
    /// initialized, so this is the first call on a new object.
    /// </summary>
    public bool Startup(ushort keySizeInBits, ushort saltSizeInBits, ushort authKeySizeInBits, ushort authTagSizeInBits,
        int eSecureProtocolType, ushort masterKeysLifetime, ushort rocTransmissionRate, uint sessionKeyDerivationRate,
        byte* pMasterKey, byte* pMasterSalt)
    {
        m_hState = IntPtr.Zero;
        if (pMasterKey == null || pMasterSalt == null)
        {
            return false;
        }

        byte[] masterKey = new byte[keySizeInBits >> 3];
        byte[] masterSalt = new byte[saltSizeInBits >> 3];
        Marshal.Copy((IntPtr)pMasterKey, masterKey, 0, masterKey.Length);
        Marshal.Copy((IntPtr)pMasterSalt, masterSalt, 0, masterSalt.Length);

        var state = new AESCM128HMACSHA80ContextState(masterKey, masterSalt, authKeySizeInBits >> 3,
            authTagSizeInBits >> 3, eSecureProtocolType, rocTransmissionRate, sessionKeyDerivationRate);
        m_hState = GCHandle.ToIntPtr(GCHandle.Alloc(state));
        return true;
    }

    public bool Crypt(byte* pBuffer, uint offset, uint length, ulong packetIndex, uint ssrc)
    {
        AESCM128HMACSHA80ContextState state = State();
        return state != null && state.Crypt(pBuffer + offset, (int)length, packetIndex, ssrc);
    }

    public bool GenerateAuthTag(byte* pBuffer, int offset, int count, ulong packetIndex, uint roc, bool useRoc,
        ushort seqNo, int outputOffset)
    {
        AESCM128HMACSHA80ContextState state = State();
        return state != null && state.GenerateAuthTag(pBuffer + offset, count, packetIndex, roc, useRoc, seqNo,
            pBuffer + outputOffset);
    }

    public bool VerifyAuthTag(byte* pBuffer, int offset, int count, ulong packetIndex, ushort seqNo, uint* pRoc,
        bool useRoc, int authTagOffset)
    {
        *pRoc = 0;
        AESCM128HMACSHA80ContextState state = State();
        return state != null && state.VerifyAuthTag(pBuffer + offset, count, packetIndex, seqNo, pRoc, useRoc,
            pBuffer + authTagOffset);
    }

    public bool VerifySrtcpAuthTag(byte* pBuffer, int offset, int count, uint* pSrtcpIndex, int authTagOffset)
    {
        *pSrtcpIndex = 0;
        AESCM128HMACSHA80ContextState state = State();
        return state != null && state.VerifySrtcpAuthTag(pBuffer + offset, count, pSrtcpIndex,
            pBuffer + authTagOffset);
    }

    /// <summary>
    /// The destructor's work (Module1.anf): drops the managed state.
    /// </summary>
    internal void Release()
    {
        if (m_hState != IntPtr.Zero)
        {
            GCHandle handle = GCHandle.FromIntPtr(m_hState);
            m_hState = IntPtr.Zero;
            ((AESCM128HMACSHA80ContextState)handle.Target).Dispose();
            handle.Free();
        }
    }

    private AESCM128HMACSHA80ContextState State()
    {
        return m_hState == IntPtr.Zero ? null : (AESCM128HMACSHA80ContextState)GCHandle.FromIntPtr(m_hState).Target;
    }
}
