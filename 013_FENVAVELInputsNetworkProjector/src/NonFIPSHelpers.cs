using System;
using System.Security.Cryptography;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// The non-FIPS hashing of standard RDP security and of licensing (MS-RDPBCGR 5.3.5.1 and 5.3.6.1,
    /// MS-RDPELE 5.1.3): the MD5/SHA-1 salted hashes that turn the randoms into the master secret and
    /// the session key blob, and the 8-byte MAC signature of each encrypted PDU.
    /// </summary>
    public static class NonFIPSHelpers
    {
        internal static readonly byte[] Pad1 = Fill(0x36, 40);
        internal static readonly byte[] Pad2 = Fill(0x5C, 48);

        /// <summary>
        /// MAC signature: First64Bits(MD5(MACKey + Pad2 + SHA1(MACKey + Pad1 + DataLength + Data))).
        /// </summary>
        public static byte[] SaltedMAC(byte[] macKey, byte[] dataLength, byte[] data)
        {
            return SaltedMAC(macKey, dataLength, data, new byte[0]);
        }

        /// <summary>
        /// Salted MAC signature (SEC_SECURE_CHECKSUM): the encryption count is appended to the data
        /// inside the SHA-1.
        /// </summary>
        public static byte[] SaltedMAC(byte[] macKey, byte[] dataLength, byte[] data, byte[] encryptionCount)
        {
            byte[] sha = Sha1(macKey, Pad1, dataLength, data, encryptionCount);
            byte[] md5 = Md5(macKey, Pad2, sha);
            byte[] signature = new byte[8];
            Array.Copy(md5, signature, 8);
            return signature;
        }

        /// <summary>
        /// MasterSecret = PreMasterHash('A') + PreMasterHash('BB') + PreMasterHash('CCC'), where
        /// PreMasterHash(I) = MD5(PreMaster + SHA1(I + PreMaster + ClientRandom + ServerRandom)).
        /// </summary>
        public static void GenerateMasterSecretABBCCC(byte[] serverRandom, byte[] clientRandom, byte[] preMasterSecret, out byte[] masterSecret)
        {
            masterSecret = SaltedHash3(preMasterSecret, 'A', clientRandom, serverRandom);
        }

        /// <summary>
        /// Licensing session key blob: SaltedHash2(MasterSecret, 'A') + ('BB') + ('CCC'), where
        /// SaltedHash2(S, I) = MD5(S + SHA1(I + S + ServerRandom + ClientRandom)).
        /// </summary>
        public static void GenerateSessionKeyBlobABBCCC(byte[] serverRandom, byte[] clientRandom, byte[] masterSecret, out byte[] sessionKeyBlob)
        {
            sessionKeyBlob = SaltedHash3(masterSecret, 'A', serverRandom, clientRandom);
        }

        /// <summary>
        /// The n-th (1-based) 16 bytes of a key blob.
        /// </summary>
        public static byte[] Nth128Bits(int n, byte[] blob)
        {
            byte[] bits = new byte[16];
            Array.Copy(blob, (n - 1) * 16, bits, 0, 16);
            return bits;
        }

        /// <summary>
        /// MD5(Second128Bits(SessionKeyBlob) + ClientRandom + ServerRandom): 16 + 32 + 32 bytes in.
        /// </summary>
        public static void GenerateMD5163232(byte[] sessionKeyBlob, byte[] serverRandom, byte[] clientRandom, out byte[] key)
        {
            key = Md5(Nth128Bits(2, sessionKeyBlob), clientRandom, serverRandom);
        }

        /// <summary>
        /// Writes MD5(input) into output from the given offset.
        /// </summary>
        public static void MD5Hash(byte[] input, byte[] output, int offset)
        {
            byte[] md5 = Md5(input ?? new byte[0]);
            Array.Copy(md5, 0, output, offset, Math.Min(md5.Length, output.Length - offset));
        }

        /// <summary>
        /// Three salted hashes in a row, MD5(S + SHA1(I + S + first + second)), with I = c, cc+1,
        /// ccc+2 ('A', 'BB', 'CCC' or 'X', 'YY', 'ZZZ'): 48 bytes.
        /// </summary>
        internal static byte[] SaltedHash3(byte[] secret, char c, byte[] first, byte[] second)
        {
            byte[] result = new byte[48];
            for (int n = 1; n <= 3; n++)
            {
                byte[] salt = Fill((byte)(c + n - 1), n);
                byte[] sha = Sha1(salt, secret, first, second);
                Array.Copy(Md5(secret, sha), 0, result, (n - 1) * 16, 16);
            }
            return result;
        }

        private static byte[] Fill(byte value, int count)
        {
            byte[] b = new byte[count];
            for (int i = 0; i < count; i++)
            {
                b[i] = value;
            }
            return b;
        }

        internal static byte[] Md5(params byte[][] parts)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Hash(md5, parts);
            }
        }

        internal static byte[] Sha1(params byte[][] parts)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return Hash(sha1, parts);
            }
        }

        private static byte[] Hash(HashAlgorithm algorithm, byte[][] parts)
        {
            foreach (byte[] part in parts)
            {
                algorithm.TransformBlock(part, 0, part.Length, null, 0);
            }
            algorithm.TransformFinalBlock(new byte[0], 0, 0);
            return algorithm.Hash;
        }
    }
}
