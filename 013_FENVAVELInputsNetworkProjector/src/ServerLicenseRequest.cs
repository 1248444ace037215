/*
 * Parses a license request body from a byte array in fixed order: a 32-byte server random, a
 * version, a length-prefixed UTF-16 company name and product id, a key-exchange blob, a
 * certificate blob and a counted list of scope blobs. It then derives key material from the server
 * random together with the class-wide client random and pre-master secret. If a master secret
 * comes back, it also fills a session key blob, a MAC key, an encryption key and a 20-byte
 * hardware identifier. Everything is exposed through read-only properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;

namespace FENVAVEL.Inputs.NetworkProjector
{
    public class ServerLicenseRequest
    {
        private byte[] serverRandom;
        private uint version;
        private uint companyNameLength;
        private string companyName;
        private uint productIdLength;
        private string productId;
        private byte[] keyExchangeList;
        private ProprietaryServerCertificate psc;
        private List<ScopeBlob> scopeList;

        private byte[] masterSecret;
        private byte[] sessionKey;
        private byte[] macKey128;
        private byte[] encryptionKey;
        private byte[] hardwareIdentifier;
        private byte[] encryptedPreMasterSecret;

        /// <summary>
        /// Static, so every instance and every call of FromByteArray derives keys from these same
        /// two buffers.
        /// </summary>
        private static byte[] clientRandom = new byte[32];
        private static byte[] preMasterSecret = new byte[48];

        public byte[] ServerRandom { get { return this.serverRandom; } }
        public uint Version { get { return this.version; } }
        public uint CompanyNameLength { get { return this.companyNameLength; } }
        public string CompanyName { get { return this.companyName; } }
        public uint ProductIdLength { get { return this.productIdLength; } }
        public string ProductId { get { return this.productId; } }
        public byte[] KeyExchangeList { get { return this.keyExchangeList; } }
        public ProprietaryServerCertificate Certificate { get { return this.psc; } }
        public List<ScopeBlob> ScopeList { get { return this.scopeList; } }

        public byte[] MasterSecret { get { return this.masterSecret; } }
        public byte[] SessionKey { get { return this.sessionKey; } }
        public byte[] MacKey128 { get { return this.macKey128; } }
        public byte[] EncryptionKey { get { return this.encryptionKey; } }
        public byte[] HardwareIdentifier { get { return this.hardwareIdentifier; } }
        public byte[] EncryptedPreMasterSecret { get { return this.encryptedPreMasterSecret; } }
        public static byte[] ClientRandom { get { return clientRandom; } }

        /// <summary>
        /// bytes is set only for type 14 with a nonzero length; other entries keep their type and
        /// length with null bytes.
        /// </summary>
        public class ScopeBlob
        {
            public ushort type;
            public ushort length;
            public byte[] bytes;
        }

        public static ServerLicenseRequest FromByteArray(byte[] serverLicenseRequest)
        {
            MemoryStream ms = new MemoryStream(serverLicenseRequest);
            ServerLicenseRequest slr = new ServerLicenseRequest();

            slr.serverRandom = new byte[32];
            ms.Read(slr.serverRandom, 0, 32);
            slr.version = LittleEndian.ReadUInt32(ms);
            slr.companyNameLength = LittleEndian.ReadUInt32(ms);
            // Lengths are byte counts, so a 12-byte name decodes to 6 UTF-16 characters.
            byte[] company = new byte[slr.companyNameLength];
            ms.Read(company, 0, (int)slr.companyNameLength);
            slr.productIdLength = LittleEndian.ReadUInt32(ms);
            byte[] product = new byte[slr.productIdLength];
            ms.Read(product, 0, (int)slr.productIdLength);

            UnicodeEncoding uEncoding = new UnicodeEncoding();
            slr.companyName = uEncoding.GetString(company);
            slr.productId = uEncoding.GetString(product);

            // Each blob is a 16-bit type and a 16-bit length; its body is read only when the type
            // is the expected one, 13 here and 3 for the certificate below.
            ushort blobType = LittleEndian.ReadUInt16(ms);
            ushort blobLength = LittleEndian.ReadUInt16(ms);
            
            if (blobLength > 0)
            {
                if (blobType == 13) //key exchange algorithm blob
                {
                    slr.keyExchangeList = new byte[blobLength];
                    ms.Read(slr.keyExchangeList, 0, blobLength);
                }
            }

            blobType = LittleEndian.ReadUInt16(ms);
            blobLength = LittleEndian.ReadUInt16(ms);

            if (blobLength > 0)
            {
                if (blobType == 3) //certificate blob
                {
                    byte[] pscBytes = new byte[blobLength];
                    ms.Read(pscBytes, 0, blobLength);
                    slr.psc = ProprietaryServerCertificate.FromByteArray(pscBytes);
                }
            }

            // Always created, so ScopeList is empty rather than null when the count is 0.
            slr.scopeList = new List<ScopeBlob>();
            uint scopeCount = LittleEndian.ReadUInt32(ms);

            for (uint i = 0; i < scopeCount; i++)
            {
                ScopeBlob sb = new ScopeBlob();
                sb.type = LittleEndian.ReadUInt16(ms);
                sb.length = LittleEndian.ReadUInt16(ms);

                if (sb.length > 0)
                {
                    if (sb.type == 14) //scope blob
                    {
                        sb.bytes = new byte[sb.length];
                        ms.Read(sb.bytes, 0, sb.length);
                    }
                }

                slr.scopeList.Add(sb);
            }
            
            // The later keys are derived only when a master secret is returned; otherwise the
            // session, MAC, encryption, hardware and pre-master properties stay null.
            NonFIPSHelpers.GenerateMasterSecretABBCCC(slr.serverRandom, ClientRandom, preMasterSecret, out slr.masterSecret);

            if (slr.masterSecret != null)
            {
                NonFIPSHelpers.GenerateSessionKeyBlobABBCCC(slr.serverRandom, ClientRandom, slr.masterSecret, out slr.sessionKey);
                slr.macKey128 = NonFIPSHelpers.Nth128Bits(1, slr.sessionKey);
                NonFIPSHelpers.GenerateMD5163232(slr.sessionKey, slr.serverRandom, ClientRandom, out slr.encryptionKey);
                slr.hardwareIdentifier = new byte[20];
                // The 20-byte identifier is filled by MD5Hash from the result of
                // Helper.GetLocalMacAddress for InterNetwork.
                NonFIPSHelpers.MD5Hash(Helper.GetLocalMacAddress(System.Net.Sockets.AddressFamily.InterNetwork), slr.hardwareIdentifier, 4);
                slr.encryptedPreMasterSecret = new byte[48];
            }

            return slr;
        }
    }
}
