using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// The server's RSA public key from the Server Certificate (MS-RDPBCGR 2.2.1.4.3.1) of the
    /// server security data and of the licensing request. A proprietary certificate carries the key
    /// blob itself; from an X.509 chain the key of the last certificate is taken. The modulus and
    /// the exponent are kept little-endian with a zero top byte, the form BigInteger reads.
    /// </summary>
    public class ProprietaryServerCertificate
    {
        private const uint CERT_CHAIN_VERSION_1 = 1;
        private const uint CERT_CHAIN_VERSION_2 = 2;
        private const ushort BB_RSA_KEY_BLOB = 0x0006;
        private const uint RSA1_MAGIC = 0x31415352;

        private uint rsaPubKeyBitLen;
        private byte[] rsaPubKeyModulus;
        private byte[] rsaPubKeyPubExp;

        public uint RsaPubKeyBitLen { get { return rsaPubKeyBitLen; } }
        public byte[] RsaPubKeyModulus { get { return rsaPubKeyModulus; } }
        public byte[] RsaPubKeyPubExp { get { return rsaPubKeyPubExp; } }

        /// <summary>
        /// Returns null when the blob holds no RSA key it can read.
        /// </summary>
        public static ProprietaryServerCertificate FromByteArray(byte[] certificate)
        {
            try
            {
                MemoryStream ms = new MemoryStream(certificate);
                uint version = LittleEndian.ReadUInt32(ms) & 0x7FFFFFFF;
                if (version == CERT_CHAIN_VERSION_1)
                {
                    return FromProprietary(ms);
                }
                if (version == CERT_CHAIN_VERSION_2)
                {
                    return FromX509Chain(ms);
                }
            }
            catch (SystemException)
            {
            }
            return null;
        }

        private static ProprietaryServerCertificate FromProprietary(MemoryStream ms)
        {
            LittleEndian.ReadUInt32(ms); // dwSigAlgId
            LittleEndian.ReadUInt32(ms); // dwKeyAlgId
            if (LittleEndian.ReadUInt16(ms) != BB_RSA_KEY_BLOB)
            {
                return null;
            }
            LittleEndian.ReadUInt16(ms); // wPublicKeyBlobLen
            if (LittleEndian.ReadUInt32(ms) != RSA1_MAGIC)
            {
                return null;
            }
            uint keyLen = LittleEndian.ReadUInt32(ms);
            ProprietaryServerCertificate psc = new ProprietaryServerCertificate();
            psc.rsaPubKeyBitLen = LittleEndian.ReadUInt32(ms);
            LittleEndian.ReadUInt32(ms); // dataLen
            // Read into the low four bytes; the fifth stays zero so the exponent reads as positive.
            byte[] pubExp = new byte[4];
            LittleEndian.Read(pubExp, ms);
            psc.rsaPubKeyPubExp = new byte[5];
            Array.Copy(pubExp, psc.rsaPubKeyPubExp, 4);
            // keyLen is the modulus length plus 8 bytes of zero padding, so the top byte is zero.
            psc.rsaPubKeyModulus = new byte[keyLen];
            LittleEndian.Read(psc.rsaPubKeyModulus, ms);
            return psc;
        }

        private static ProprietaryServerCertificate FromX509Chain(MemoryStream ms)
        {
            uint count = LittleEndian.ReadUInt32(ms);
            byte[] last = null;
            for (uint i = 0; i < count; i++)
            {
                last = new byte[LittleEndian.ReadUInt32(ms)];
                LittleEndian.Read(last, ms);
            }
            if (last == null)
            {
                return null;
            }
            RSAParameters key = ((RSA)new X509Certificate2(last).PublicKey.Key).ExportParameters(false);
            ProprietaryServerCertificate psc = new ProprietaryServerCertificate();
            psc.rsaPubKeyBitLen = (uint)key.Modulus.Length * 8;
            psc.rsaPubKeyModulus = new byte[key.Modulus.Length + 8];
            for (int i = 0; i < key.Modulus.Length; i++)
            {
                psc.rsaPubKeyModulus[i] = key.Modulus[key.Modulus.Length - 1 - i];
            }
            psc.rsaPubKeyPubExp = new byte[key.Exponent.Length + 1];
            for (int i = 0; i < key.Exponent.Length; i++)
            {
                psc.rsaPubKeyPubExp[i] = key.Exponent[key.Exponent.Length - 1 - i];
            }
            return psc;
        }
    }
}
