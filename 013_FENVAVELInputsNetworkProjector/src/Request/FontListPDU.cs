/*
 * Builds an encrypted share data PDU whose plaintext body Create writes field by field, then signs
 * with SaltedMAC and encrypts with RC4 using keys and a use count from the caller. Serialize
 * writes the X.224 and MCS send-data headers, the high-bit user-data length, the security flags,
 * the signature and the ciphertext. The flow and header layout match CooperateControlPDU, and only
 * the data type byte and the trailing fields differ.
 */
using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    /// <summary>
    /// Only Create fills the signature and ciphertext. Serializing a bare instance has neither.
    /// </summary>
    public class FontListPDU : Request
    {
        /// <summary>
        /// X.224 data header, part of the 11 header bytes counted in RequestLength.
        /// </summary>
        byte x224LengthIndicator          = 0x02;
        byte x224Type                     = 0xF0;
        byte x224EOT                      = 0x80;
        // MCS_SEND_DATA_REQUEST = 26 DT
        byte   sendDataRequest            = 0x64;
        // SDREQUEST
        ushort initiator                  = 0x00;
        /// <summary>
        /// Create sets the channel, and Serialize writes it big-endian after the initiator.
        /// </summary>
        ushort channelId                  = 0x00;
        byte sendDataRequestParms         = 0x70;         // 0x70
        /// <summary>
        /// Create sets it to 4 + signature length + ciphertext length.
        /// </summary>
        ushort userDataValueLength        = 0x00;               // NOT IN DOC
        /// <summary>
        /// 0x0808, sent little-endian.
        /// </summary>
        ushort securityHeaderFlags        = 0x0008 + 0x0800; //0000 08 08
        ushort securityHeaderFlagsHi      = 0x00;                        // NOT IN DOC
        byte[] dataSignature              = null;       // dataSig - 8 byte MAC of the packet
        MemoryStream packet;
        byte[] encryptedPacket = null;

        public static FontListPDU Create(uint version, ushort pduSource, uint serverShareId, 
                                                    RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, 
                                                    int clientEncryptCheckSumUseCount, ushort initiator, ushort channelId)
        {
            FontListPDU sp = new FontListPDU();
            sp.initiator = initiator;
            sp.channelId = channelId;
            sp.packet = new MemoryStream();
            // 26 matches the bytes written to the packet: 6 + 4 + 1 + 1 + 2 + 1 + 1 + 2 + 2 + 2 +
            // 2 + 2.
            LittleEndian.WriteUInt16(0x1a, sp.packet);  // totalLength
            LittleEndian.WriteUInt16(0x17, sp.packet); // 1700
            LittleEndian.WriteUInt16(pduSource, sp.packet);   // pduSource

            LittleEndian.WriteUInt32(serverShareId, sp.packet); // shareId
            sp.packet.WriteByte(0x00);         // padding octet
            sp.packet.WriteByte(0x01);         // octet 2 - streamID
            // 12 equals the bytes written after this field: 1 + 1 + 2 + 2 + 2 + 2 + 2.
            LittleEndian.WriteUInt16(0x0C, sp.packet); // 0C00
            sp.packet.WriteByte(0x27);         // 27 00 = 39
            sp.packet.WriteByte(0x00);         // 
            LittleEndian.WriteUInt16(0x00, sp.packet); // 0000 
            LittleEndian.WriteUInt16(0x00, sp.packet); // 0000
            LittleEndian.WriteUInt16(0x00, sp.packet); // 0000
            LittleEndian.WriteUInt16(0x03, sp.packet); // 0300
            LittleEndian.WriteUInt16(0x32, sp.packet); // 3200
            #region  encrypt
            // A copy of the plaintext is what gets signed and then encrypted.
            sp.encryptedPacket = sp.packet.GetBuffer();
            Array.Resize<byte>(ref sp.encryptedPacket, (int)sp.packet.Length); // GetBuffer returns the whole capacity - trim to the written length
            // These are 4-byte host-order arrays of the plaintext length and the caller's use
            // count.
            byte[] BContentLength = BitConverter.GetBytes(sp.encryptedPacket.Length);
            byte[] BEncryptionCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);
            // The signature covers the plaintext. Encryption must come after it.
            sp.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, BContentLength, sp.encryptedPacket, BEncryptionCount);
            sp.encryptedPacket = rc4.Encrypt(clientEncryptKey128, sp.encryptedPacket);
            #endregion encrypt
            // The 4 is the two little-endian security-flag words written before the signature.
            sp.userDataValueLength = (ushort)(4 + sp.dataSignature.Length + sp.encryptedPacket.Length);
            return sp;
        }
        public override ushort RequestLength()
        {
            // 11 = 3 + 1 + 2 + 2 + 1 + 2 header bytes before the security header.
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
            // The high bit marks a two-byte length form on the wire.
            BigEndian.WriteUInt16((ushort)(this.userDataValueLength | 0x8000),  ms);
            LittleEndian.WriteUInt16(this.securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(this.securityHeaderFlagsHi, ms);
            ms.Write(this.dataSignature, 0, this.dataSignature.Length);
            ms.Write(this.encryptedPacket, 0, this.encryptedPacket.Length);
        }
    }
}
