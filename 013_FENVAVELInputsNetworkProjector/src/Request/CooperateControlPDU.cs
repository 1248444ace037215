/*
 * Builds an encrypted control PDU that a server answers with a cooperate response, wrapped in an
 * MCS send-data request. Create writes the plaintext share headers and control body into a private
 * stream. It signs that plaintext with SaltedMAC, then encrypts it with the given RC4 key and
 * records the resulting user-data length. Serialize then writes the X.224 and MCS headers, the
 * security header, the signature and the ciphertext. The caller supplies the MAC key, the
 * encryption key and the use count, so each call relies on the caller's current key state.
 */
using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    //
    // Client-to-Server PDUs 2.2.1.14
    //
    // CooperateControlPDU 1.3.2.4
    //
    // SUMMARY: answered by cooperate response.
    //
    public class CooperateControlPDU : Request
    {
        // TPKT Header  4 bytes
        // 03 Version 
        // 00 reserved
        // 2 bytes length  - length is to be custom calculated based on remaining payload
        // DT (X.224 HEADER)
        byte x224LengthIndicator          = 0x02;
        /// <summary>
        /// These are the X.224 data header bytes, counted in the 11 header bytes of RequestLength.
        /// </summary>
        byte x224Type                     = 0xF0;
        byte x224EOT                      = 0x80;
        // MCS_SEND_DATA_REQUEST = 26 DT
        byte   sendDataRequest            = 0x64;
        // SDREQUEST
        ushort initiator                  = 0x00;
        /// <summary>
        /// Create sets the initiator and channel, and Serialize writes both big-endian.
        /// </summary>
        ushort channelId                  = 0x00;
        byte sendDataRequestParms         = 0x70;         // 0x70
        /// <summary>
        /// Create sets it to 4 (the two security-flag words) + signature + ciphertext. It is
        /// written big-endian with the high bit set.
        /// </summary>
        ushort userDataValueLength        = 0x00;               // NOT IN DOC
        /// <summary>
        /// 0x0008 + 0x0800 = 0x0808, written little-endian as 08 08.
        /// </summary>
        ushort securityHeaderFlags        = 0x0008 + 0x0800; //0000 08 08
        ushort securityHeaderFlagsHi      = 0x00;        // NOT IN DOC
        byte[] dataSignature              = null;       // dataSig - 8 byte MAC of the packet
        /// <summary>
        /// Holds the plaintext body until Create copies it out for signing and encryption.
        /// </summary>
        MemoryStream packet;
        byte[] encryptedPacket = null;
        public static CooperateControlPDU Create(uint version, ushort pduSource, uint serverShareId,
                                                    RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, 
                                                    int clientEncryptCheckSumUseCount, ushort initiator, ushort channelId)
        {
            CooperateControlPDU sp = new CooperateControlPDU();
            sp.initiator = initiator;
            sp.channelId = channelId;
            sp.packet = new MemoryStream();
            // Share Control Header =           ---> https://msdn.microsoft.com/en-us/library/cc240576.aspx
            LittleEndian.WriteUInt16(0x1a, sp.packet);  // totalLength
            LittleEndian.WriteUInt16(0x17, sp.packet); // 1700 - pdu_CTRL
            LittleEndian.WriteUInt16(pduSource, sp.packet);   // pduSource
            // Share Data Header
            LittleEndian.WriteUInt32(serverShareId, sp.packet); // shareId
            sp.packet.WriteByte(0x00);         // PAD octet - octet 1
            sp.packet.WriteByte(0x01);         // octet 2 - streamID
            // 12 equals the bytes written after this field: 1 + 1 + 2 + 2 + 2 + 4.
            LittleEndian.WriteUInt16(0x0C, sp.packet); // 0C00
            sp.packet.WriteByte(0x14);         // 20d -  pduType2 - PDUTYPE2_CONTROL
            sp.packet.WriteByte(0x00);         // compressedType
            LittleEndian.WriteUInt16(0x00, sp.packet); // compressedLength
            LittleEndian.WriteUInt16(0x04, sp.packet); // action - cooperate
            LittleEndian.WriteUInt16(0x00, sp.packet); //  grantId
            LittleEndian.WriteUInt32(0x00, sp.packet); // controlId
            #region encrypt
            sp.encryptedPacket = sp.packet.GetBuffer();
            Array.Resize<byte>(ref sp.encryptedPacket, (int)sp.packet.Length); // GetBuffer returns the whole capacity - trim to the written length
            // The plaintext length and the use count are turned into 4-byte arrays in host byte
            // order and used as MAC inputs.
            byte[] BContentLength = BitConverter.GetBytes(sp.encryptedPacket.Length);
            byte[] BEncryptionCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);
            // The signature is computed over the plaintext before encryption. Swapping these two
            // steps would sign the ciphertext instead.
            sp.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, BContentLength, sp.encryptedPacket, BEncryptionCount);
            sp.encryptedPacket = rc4.Encrypt(clientEncryptKey128, sp.encryptedPacket);
            #endregion encrypt
            // For example, an 8-byte signature and 26 encrypted bytes give 4 + 8 + 26 = 38.
            sp.userDataValueLength = (ushort)(4 + sp.dataSignature.Length + sp.encryptedPacket.Length);
            return sp;
        }

        // Includes the mandatory length of field
        public override ushort RequestLength()
        {
            // 11 = 3 X.224 + 1 send-data byte + 2 initiator + 2 channel + 1 parameter byte + 2
            // length.
            return (ushort)(/* headers */ 11
                        + this.userDataValueLength
                        +  base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] b = new byte[this.RequestLength()];
            MemoryStream ms = new MemoryStream(b);
            this.Serialize(ms);
            return b;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);
            ms.WriteByte(this.x224LengthIndicator);
            ms.WriteByte(this.x224Type);
            ms.WriteByte(this.x224EOT);
            ms.WriteByte(this.sendDataRequest);
            BigEndian.WriteUInt16(this.initiator, ms);
            BigEndian.WriteUInt16(this.channelId, ms);
            ms.WriteByte(this.sendDataRequestParms);
            // The high bit marks a two-byte PER length: 38 goes out as 80 26.
            BigEndian.WriteUInt16((ushort)(this.userDataValueLength | 0x8000),  ms);
            // The security header is little-endian, unlike the MCS fields before it.
            LittleEndian.WriteUInt16(this.securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(this.securityHeaderFlagsHi, ms);
            ms.Write(this.dataSignature, 0, this.dataSignature.Length);
            ms.Write(this.encryptedPacket, 0, this.encryptedPacket.Length);
        }
        /// <summary>
        /// Serialize needs the signature and ciphertext that only Create fills in.
        /// </summary>
        public CooperateControlPDU() { }
    }
}
