using System;
using System.Runtime.InteropServices;

namespace ValreTro.Crypto.TalreDor
{
    public partial class AESCM128HMACSHA80Context
    {
        /// <summary>
        /// Creates the native context and derives its session keys from the master key and salt.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Startup(AESCM128HMACSHA80ContextInputParams inputParams)
        {
            AESCM128HMACSHA80ContextImpl* impl =
                (AESCM128HMACSHA80ContextImpl*)Module1.@new((ulong)sizeof(AESCM128HMACSHA80ContextImpl));
            this.m_pAESCM128HMACSHA80ContextImpl = impl;
            return impl->Startup(inputParams.m_keySizeInBits, inputParams.m_saltSizeInBits,
                inputParams.m_authKeySizeInBits, inputParams.m_authTagSizeInBits,
                (int)inputParams.m_eSecureProtocolType, inputParams.m_masterKeysLifetime,
                inputParams.m_rocTransmissionRate, inputParams.m_sessionKeyDerivationRate,
                (byte*)inputParams.m_pMasterKey.ToPointer(), (byte*)inputParams.m_pMasterSalt.ToPointer());
        }

        /// <summary>
        /// Encrypts or decrypts length bytes at pBuffer + offset in place.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Crypt(IntPtr pBuffer, uint offset, uint length, ulong packetIndex, uint ssrc)
        {
            AESCM128HMACSHA80ContextImpl* impl = this.m_pAESCM128HMACSHA80ContextImpl;
            if (impl == null)
            {
                return false;
            }
            return impl->Crypt((byte*)pBuffer.ToPointer(), offset, length, packetIndex, ssrc);
        }

        /// <summary>
        /// Writes the authentication tag of count bytes at pBuffer + offset to pBuffer + outputOffset.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GenerateAuthTag(IntPtr pBuffer, int offset, int count, ulong packetIndex, uint roc,
            [MarshalAs(UnmanagedType.U1)] bool useRoc, ushort seqNo, int outputOffset)
        {
            AESCM128HMACSHA80ContextImpl* impl = this.m_pAESCM128HMACSHA80ContextImpl;
            if (impl == null)
            {
                return false;
            }
            return impl->GenerateAuthTag((byte*)pBuffer.ToPointer(), offset, count, packetIndex, roc, useRoc, seqNo,
                outputOffset);
        }

        /// <summary>
        /// Checks the SRTP authentication tag at pBuffer + authTagOffset; roc receives the ROC it was
        /// checked with.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VerifyAuthTag(IntPtr pBuffer, int offset, int count, ulong packetIndex, ushort seqNo,
            out uint roc, [MarshalAs(UnmanagedType.U1)] bool useRoc, int authTagOffset)
        {
            roc = 0;
            AESCM128HMACSHA80ContextImpl* impl = this.m_pAESCM128HMACSHA80ContextImpl;
            if (impl == null)
            {
                return false;
            }
            uint nativeRoc;
            bool result = impl->VerifyAuthTag((byte*)pBuffer.ToPointer(), offset, count, packetIndex, seqNo,
                &nativeRoc, useRoc, authTagOffset);
            roc = nativeRoc;
            return result;
        }

        /// <summary>
        /// Checks the SRTCP authentication tag at pBuffer + authTagOffset; srtcpIndex receives the SRTCP
        /// index ending the authenticated portion.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VerifySrtcpAuthTag(IntPtr pBuffer, int offset, int count, out uint srtcpIndex,
            int authTagOffset)
        {
            srtcpIndex = 0;
            AESCM128HMACSHA80ContextImpl* impl = this.m_pAESCM128HMACSHA80ContextImpl;
            if (impl == null)
            {
                return false;
            }
            uint nativeIndex;
            bool result = impl->VerifySrtcpAuthTag((byte*)pBuffer.ToPointer(), offset, count, &nativeIndex,
                authTagOffset);
            srtcpIndex = nativeIndex;
            return result;
        }
    }
}
