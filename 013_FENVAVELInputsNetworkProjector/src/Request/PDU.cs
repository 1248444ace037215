/*
 * Builds the byte images of the requests the client sends. Each slow-path PDU class fills its
 * fields in a static Create, then AsBytes allocates exactly RequestLength() bytes and Serialize
 * writes the four-byte Request header, three X.224 bytes, the send-data header with initiator and
 * channel, a little-endian security header and the payload. The encrypted PDUs first lay out a
 * plaintext packet, sign it with NonFIPSHelpers.SaltedMAC over its length, its bytes and the
 * caller's use count, and only then RC4-encrypt it. MouseEventPDU uses the shorter FastRequest
 * header instead, and Session produces a fixed 16-byte block.
 */
using System;
using System.Text;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    public class Session
    {
        private UInt32 sessionID = 0x00000000;

        public Session(uint sessionID)
        {
            this.sessionID = sessionID;
        }

        /// <summary>
        /// The 16-byte array exactly fits the 12 constant bytes plus the 4-byte ID that Serialize
        /// writes; a MemoryStream over a fixed array cannot grow, so writing more would throw
        /// NotSupportedException.
        /// </summary>
        public byte[] AsBytes()
        {
            byte[] bytes = new byte[16];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public void Serialize(MemoryStream ms)
        {
            ms.WriteByte(0x10);
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);

            // unknown but present in all mstsc packets
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            ms.WriteByte(0x01);
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);
            ms.WriteByte(0x00);

            // Little-endian, so an ID of 0x00000102 ends the block with 02 01 00 00.
            LittleEndian.WriteUInt32(sessionID, ms);
        }
    }

    /// <summary>
    /// Base of the slow-path PDUs: a version byte, a reserved byte and a big-endian 16-bit total
    /// length, filled in by each subclass's Serialize calling this one first.
    /// </summary>
    public class Request
    {
        private byte version = 0x03;
        private byte reserved = 0x00;
        private UInt16 length = 0x0004;

        public virtual UInt16 RequestLength()
        {
            return 4;
        }

        public virtual byte[] AsBytes()
        {
            // Subclasses must override this; the base knows no payload size to allocate, so
            // calling it throws MissingMethodException.
            throw new MissingMethodException();
        }

        public virtual void Serialize(MemoryStream ms)
        {
            // RequestLength() is virtual, so this picks up the subclass's full packet size rather
            // than the base 4, keeping the header length in step with what the subclass writes
            // after it.
            length = RequestLength();

            ms.WriteByte(version);
            ms.WriteByte(reserved);
            // Big-endian here, unlike the security header fields written later by subclasses.
            BigEndian.WriteUInt16(length, ms);
        }
    }

    /// <summary>
    /// Base of the fast-path form: one header byte followed by a big-endian length. Unlike Request,
    /// the length is not recomputed in Serialize; the subclass's Create must set it, header bytes
    /// included.
    /// </summary>
    public class FastRequest
    {
        protected byte fpInputHeader = 0xC0;
        protected UInt16 length = 0x0000;

        public virtual UInt16 RequestLength()
        {
            // The header byte plus the two length bytes.
            return 3;
        }

        public virtual byte[] AsBytes()
        {
            throw new MissingMethodException();
        }

        public virtual void Serialize(MemoryStream ms)
        {
            ms.WriteByte(fpInputHeader);
            // Bit 15 sends the length in its two-byte form, so 0x0010 goes out as 80 10; lengths
            // must stay below 0x8000 for the bits not to collide.
            length |= 0x8000;
            BigEndian.WriteUInt16(length, ms);
        }
    }

    /// <summary>
    /// Unencrypted request wrapping a caller-supplied licensing message after a security header
    /// whose flags equal Flags.SEC_LICENSE_PKT.
    /// </summary>
    public class LicensingPDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;
        private UInt16 userDataValueLength = 0x0000;
        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0x70;
        private UInt16 securityHeaderFlags = 0x80;
        private UInt16 securityHeaderFlagsHi = 0x00;

        private byte[] licensingMessage;

        private MemoryStream packet;

        public static LicensingPDU Create(byte[] licensingMessage, UInt16 initiator, UInt16 channelId)
        {
            var pdu = new LicensingPDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            pdu.licensingMessage = licensingMessage;

            // The 4 counts the two 16-bit security header words written before the message; a
            // 20-byte message gives 24. The UInt16 cast wraps for messages near 65532 bytes or
            // more.
            pdu.userDataValueLength = (UInt16)(4 + pdu.licensingMessage.Length);

            return pdu;
        }

        public override ushort RequestLength()
        {
            // 11 covers the three X.224 bytes, the send-data byte, initiator, channel ID, parms
            // byte and two-byte length; with the 4-byte base header a 20-byte message totals 11 +
            // 24 + 4 = 39 bytes.
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            // Sized from RequestLength so Serialize fills the array exactly; an undercount makes a
            // write throw, an overcount leaves trailing zeros.
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            // Initiator and channel ID go out big-endian, as the length fields before them do.
            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            // The stored length stays unflagged so RequestLength can add it; only the written
            // value gets bit 15 for the two-byte length form.
            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            // The security header switches to little-endian, unlike the big-endian fields before
            // it.
            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            // The message is copied as given, neither signed nor encrypted.
            ms.Write(licensingMessage, 0, licensingMessage.Length);
        }
    }

    /// <summary>
    /// Fast-path pointer event: Create signs and encrypts a seven-byte event and records the total
    /// size in length, which AsBytes then uses as the buffer size.
    /// </summary>
    public class MouseEventPDU : FastRequest
    {
        private byte[] dataSignature;

        private MemoryStream packet;
        private byte[] encryptedPacket;

        public static MouseEventPDU Create(RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount, UInt16 pointerFlags, UInt16 xPos, UInt16 yPos)
        {
            var pdu = new MouseEventPDU();

            byte secureCheckSum = 0x01;
            // 0xC0 with bit 2 set gives the header byte 0xC4, marking that a secure checksum
            // precedes the payload.
            pdu.fpInputHeader = (Byte)(pdu.fpInputHeader | (secureCheckSum << 2));

            pdu.packet = new MemoryStream();
            // This leading byte, then pointer flags and the two coordinates, make seven plaintext
            // bytes, the last six little-endian.
            pdu.packet.WriteByte(0x20);
            LittleEndian.WriteUInt16(pointerFlags, pdu.packet);
            LittleEndian.WriteUInt16(xPos, pdu.packet);
            LittleEndian.WriteUInt16(yPos, pdu.packet);

            // GetBuffer returns the stream's internal array, which can be longer than what was
            // written; the resize trims it to Length so the MAC and cipher see only the event
            // bytes.
            pdu.encryptedPacket = pdu.packet.GetBuffer();
            Array.Resize(ref pdu.encryptedPacket, (int)pdu.packet.Length);

            // BitConverter gives four bytes each in machine byte order for the plaintext length
            // and the caller's use count.
            byte[] dataSignatureLength = BitConverter.GetBytes(pdu.encryptedPacket.Length);
            byte[] dataSignatureCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);

            // The signature is computed over the plaintext, so this call must stay ahead of the
            // encryption below; the use count is taken as given and nothing here changes it.
            pdu.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataSignatureLength, pdu.encryptedPacket, dataSignatureCount);

            // The field now holds ciphertext; the signature already computed is untouched.
            pdu.encryptedPacket = rc4.Encrypt(clientEncryptKey128, pdu.encryptedPacket);

            // RequestLength() is 3 here, so length covers the header byte and both length bytes as
            // well as the signature and the ciphertext.
            pdu.length = (UInt16)(pdu.RequestLength() + pdu.dataSignature.Length + pdu.encryptedPacket.Length);

            return pdu;
        }

        public override byte[] AsBytes()
        {
            // Relies on Create having set length; a PDU made without Create has length 0 and would
            // throw on the first write.
            byte[] bytes = new byte[length];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            // Header first, then the signature, then the ciphertext, the same order the length in
            // Create counts.
            base.Serialize(ms);

            ms.Write(dataSignature, 0, dataSignature.Length);
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }

    /// <summary>
    /// Encrypted share data PDU whose plaintext is a share data header, a run of zero words and a
    /// short fixed trailer; only pduSource and serverShareId vary between calls.
    /// </summary>
    public class PersistentKeyListPDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;

        private UInt16 userDataValueLength = 0x0000;

        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0x70;
        private UInt16 securityHeaderFlags = 0x0808;
        private UInt16 securityHeaderFlagsHi = 0x00;

        private byte[] dataSignature;

        private MemoryStream packet;
        private byte[] encryptedPacket;

        public static PersistentKeyListPDU Create(uint version, UInt16 pduSource, UInt32 serverShareId,
                                                     RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount,
                                                     UInt16 initiator, UInt16 channelId)
        {
            var pdu = new PersistentKeyListPDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            pdu.packet = new MemoryStream();

            // ShareDataHeader
            LittleEndian.WriteUInt16(42, pdu.packet);
            LittleEndian.WriteUInt16(0x17, pdu.packet);
            LittleEndian.WriteUInt16(pduSource, pdu.packet);
            LittleEndian.WriteUInt32(serverShareId, pdu.packet);
            pdu.packet.WriteByte(0x00);
            pdu.packet.WriteByte(0x01);
            LittleEndian.WriteUInt16(0x0000, pdu.packet);
            pdu.packet.WriteByte(0x2B);
            pdu.packet.WriteByte(0x00);

            // pad2Octets
            LittleEndian.WriteUInt16(0x0000, pdu.packet);

            // Ten zero words, 20 bytes, written one UInt16 at a time.
            for (int i = 0; i < 10; i++)
            {
                LittleEndian.WriteUInt16(0x00, pdu.packet);
            }

            // PersistentKeyListPDUData
            pdu.packet.WriteByte(0x03);
            pdu.packet.WriteByte(0x00);

            // pad2Octets
            LittleEndian.WriteUInt16(0x0000, pdu.packet);

            // Trimmed to the written length for the same reason as in MouseEventPDU.
            pdu.encryptedPacket = pdu.packet.GetBuffer();
            Array.Resize(ref pdu.encryptedPacket, (int)pdu.packet.Length);

            byte[] dataSignatureLength = BitConverter.GetBytes(pdu.encryptedPacket.Length);
            byte[] dataSignatureCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);

            // Signed before encryption, with the plaintext length and use count as salt, like
            // every encrypted PDU here.
            pdu.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataSignatureLength, pdu.encryptedPacket, dataSignatureCount);

            pdu.encryptedPacket = rc4.Encrypt(clientEncryptKey128, pdu.encryptedPacket);

            // 4 for the two security header words plus signature and ciphertext; RequestLength
            // then adds the same 11 + 4 framing bytes as LicensingPDU.
            pdu.userDataValueLength = (UInt16)(4 + pdu.dataSignature.Length + pdu.encryptedPacket.Length);

            return pdu;
        }

        public override ushort RequestLength()
        {
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            // Bit 15 set on the written value only, as in LicensingPDU.
            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            // Signature and ciphertext follow the security header directly, in the order
            // userDataValueLength counts them.
            ms.Write(dataSignature, 0, dataSignature.Length);
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }

    /// <summary>
    /// Encrypted control PDU whose action word equals Flags.CTRLACTION_REQUEST_CONTROL, with zero
    /// grant and control IDs.
    /// </summary>
    public class RequestControlPDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;

        private UInt16 userDataValueLength = 0x0000;

        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0x70;
        private UInt16 securityHeaderFlags = 0x0808;        // SEC_SECURE_CHECKSUM | SEC_ENCRYPT
        private UInt16 securityHeaderFlagsHi = 0x00;

        private byte[] dataSignature;

        private MemoryStream packet;
        private byte[] encryptedPacket;

        public static RequestControlPDU Create(uint version, UInt16 pduSource, UInt32 serverShareId,
                                                     RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount,
                                                     UInt16 initiator, UInt16 channelId)
        {
            var pdu = new RequestControlPDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            pdu.packet = new MemoryStream();

            // ShareDataHeader
            LittleEndian.WriteUInt16(26, pdu.packet);           // PDU length
            LittleEndian.WriteUInt16(0x17, pdu.packet);         // PDU type (PDUTYPE_DATAPDU)
            LittleEndian.WriteUInt16(pduSource, pdu.packet);
            LittleEndian.WriteUInt32(serverShareId, pdu.packet);
            pdu.packet.WriteByte(0x00);
            pdu.packet.WriteByte(0x01);                     // streamID: STREAM_LOW
            LittleEndian.WriteUInt16(0x000C, pdu.packet);       // uncompressedLength
            pdu.packet.WriteByte(0x14);                     // PDUTYPE2_CONTROL
            pdu.packet.WriteByte(0x00);                     // compressedType
            LittleEndian.WriteUInt16(0x0000, pdu.packet);       // compressedLength (untouched)

            // Control PDU Data
            LittleEndian.WriteUInt16(0x0001, pdu.packet);       // requestControlAction
            LittleEndian.WriteUInt16(0x0000, pdu.packet);       // grantId
            LittleEndian.WriteUInt32(0x00000000, pdu.packet);   // controlId

            // The plaintext is the 26 bytes above; the resize drops any spare capacity of the
            // stream buffer.
            pdu.encryptedPacket = pdu.packet.GetBuffer();
            Array.Resize(ref pdu.encryptedPacket, (int)pdu.packet.Length);

            byte[] dataSignatureLength = BitConverter.GetBytes(pdu.encryptedPacket.Length);
            byte[] dataSignatureCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);

            pdu.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataSignatureLength, pdu.encryptedPacket, dataSignatureCount);

            // RC4 output replaces the plaintext; the signature stays over the unencrypted bytes.
            pdu.encryptedPacket = rc4.Encrypt(clientEncryptKey128, pdu.encryptedPacket);

            // Only known once signature and ciphertext exist, so RequestLength is valid only after
            // Create has run.
            pdu.userDataValueLength = (UInt16)(4 + pdu.dataSignature.Length + pdu.encryptedPacket.Length);

            return pdu;
        }

        public override ushort RequestLength()
        {
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            ms.Write(dataSignature, 0, dataSignature.Length);
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }

    /// <summary>
    /// Creates a 32-byte client random, RSA-encrypts it with the server certificate's public key
    /// and sends the result with its length; callers read both back through ClientRandom and
    /// EncryptedClientRandom.
    /// </summary>
    public class SecurityExchangePDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;
        private UInt16 userDataValueLength = 0x0000;
        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0x70;
        private UInt16 securityHeaderFlags = 0x01;
        private UInt16 securityHeaderFlagsHi = 0x00;

        private UInt32 securityPacketLength;

        private byte[] clientRandom;
        private byte[] encryptedClientRandom;

        /// <summary>
        /// The plaintext random, kept so the caller can derive session keys from it.
        /// </summary>
        public byte[] ClientRandom()
        {
            return clientRandom;
        }

        public byte[] EncryptedClientRandom()
        {
            return encryptedClientRandom;
        }

        public static SecurityExchangePDU Create(UInt16 initiator, UInt16 channelId, ProprietaryServerCertificate psc)
        {
            SecurityExchangePDU pdu = new SecurityExchangePDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            // Modulus bytes plus eight: a 2048-bit key gives 256 + 8 = 264, the size the encrypted
            // random is padded to and the length written before it.
            pdu.securityPacketLength = psc.RsaPubKeyBitLen/8 + 8;

            // Fills the 32 bytes from the platform's cryptographic random generator.
            RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
            pdu.clientRandom = new Byte[32];
            rngCsp.GetBytes(pdu.clientRandom);

            // BigInteger(byte[]) reads bytes as little-endian two's complement, so the modulus and
            // exponent arrays are taken least significant byte first.
            BigInteger m = new BigInteger(psc.RsaPubKeyModulus);
            BigInteger rsaExp = new BigInteger(psc.RsaPubKeyPubExp);
            // The trailing zero becomes the most significant byte, so the number stays positive
            // even when the random's last byte has its top bit set.
            byte[] extendedClientRandom = new byte[pdu.clientRandom.Length + 1];  // add an extra byte of zeroes to the end of the array
            Array.Copy(pdu.clientRandom, extendedClientRandom, pdu.clientRandom.Length);

            BigInteger number = new BigInteger(extendedClientRandom);

            // ToByteArray returns the result little-endian and minimal, possibly with a sign byte,
            // so its length varies from call to call.
            pdu.encryptedClientRandom = BigInteger.ModPow(number, rsaExp, m).ToByteArray();
            // Resizing zero-pads at the high end, or truncates, to exactly securityPacketLength
            // bytes, e.g. 264 for a 2048-bit key.
            Array.Resize(ref pdu.encryptedClientRandom, (int)pdu.securityPacketLength);

            // 8 counts the two security header words and the four-byte securityPacketLength field;
            // a 2048-bit key gives 8 + 264 = 272.
            pdu.userDataValueLength = (UInt16)(8 + pdu.securityPacketLength);

            return pdu;
        }

        public override ushort RequestLength()
        {
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            LittleEndian.WriteUInt32(securityPacketLength, ms);     // order must be LittleEndian

            // Writes the whole padded array, so its size matches securityPacketLength and the
            // lengths above.
            ms.Write(encryptedClientRandom, 0, encryptedClientRandom.Length);
        }
    }

    /// <summary>
    /// Encrypted share data PDU whose plaintext is only the 18-byte share data header, type2 equal
    /// to Flags.PDUTYPE2_SHUTDOWN_REQUEST, with no body after it.
    /// </summary>
    public class ShutdownRequestPDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;

        private UInt16 userDataValueLength = 0x0000;

        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0x70;
        private UInt16 securityHeaderFlags = 0x0808;        // SEC_SECURE_CHECKSUM | SEC_ENCRYPT
        private UInt16 securityHeaderFlagsHi = 0x00;

        private byte[] dataSignature;

        private MemoryStream packet;
        private byte[] encryptedPacket;

        public static ShutdownRequestPDU Create(uint version, UInt16 pduSource, UInt32 serverShareId,
                                                     RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount,
                                                     UInt16 initiator, UInt16 channelId)
        {
            var pdu = new ShutdownRequestPDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            pdu.packet = new MemoryStream();

            // ShareDataHeader
            LittleEndian.WriteUInt16(26, pdu.packet);           // PDU length
            LittleEndian.WriteUInt16(0x17, pdu.packet);         // PDU type (PDUTYPE_DATAPDU)
            LittleEndian.WriteUInt16(pduSource, pdu.packet);
            LittleEndian.WriteUInt32(serverShareId, pdu.packet);
            pdu.packet.WriteByte(0x00);
            pdu.packet.WriteByte(0x01);                     // streamID: STREAM_LOW
            LittleEndian.WriteUInt16(0x0004, pdu.packet);       // uncompressedLength
            pdu.packet.WriteByte(0x24);                     // PDUTYPE2_SHUTDOWN_REQUEST
            pdu.packet.WriteByte(0x00);                     // compressedType
            LittleEndian.WriteUInt16(0x0000, pdu.packet);       // compressedLength (untouched)

            pdu.encryptedPacket = pdu.packet.GetBuffer();
            Array.Resize(ref pdu.encryptedPacket, (int)pdu.packet.Length);

            byte[] dataSignatureLength = BitConverter.GetBytes(pdu.encryptedPacket.Length);
            byte[] dataSignatureCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);

            pdu.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataSignatureLength, pdu.encryptedPacket, dataSignatureCount);

            pdu.encryptedPacket = rc4.Encrypt(clientEncryptKey128, pdu.encryptedPacket);

            // Same framing as the other encrypted PDUs: 4 header bytes plus signature and
            // ciphertext.
            pdu.userDataValueLength = (UInt16)(4 + pdu.dataSignature.Length + pdu.encryptedPacket.Length);

            return pdu;
        }

        public override ushort RequestLength()
        {
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            ms.Write(dataSignature, 0, dataSignature.Length);
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }

    /// <summary>
    /// Encrypted synchronize PDU; unlike its siblings it also takes an originatorId, placed in the
    /// body.
    /// </summary>
    public class SynchronizePDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;

        private UInt16 userDataValueLength = 0x0000;

        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0x70;
        private UInt16 securityHeaderFlags = 0x0808;        // SEC_SECURE_CHECKSUM | SEC_ENCRYPT
        private UInt16 securityHeaderFlagsHi = 0x00;

        private byte[] dataSignature;

        private MemoryStream packet;
        private byte[] encryptedPacket;

        public static SynchronizePDU Create(uint version, UInt16 pduSource, UInt32 serverShareId, UInt16 originatorId,
                                                     RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount,
                                                     UInt16 initiator, UInt16 channelId)
        {
            var pdu = new SynchronizePDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            pdu.packet = new MemoryStream();

            // ShareDataHeader
            LittleEndian.WriteUInt16(22, pdu.packet);           // PDU length
            LittleEndian.WriteUInt16(0x17, pdu.packet);         // PDU type (PDUTYPE_DATAPDU)
            LittleEndian.WriteUInt16(pduSource, pdu.packet);
            LittleEndian.WriteUInt32(serverShareId, pdu.packet);
            pdu.packet.WriteByte(0x00);
            pdu.packet.WriteByte(0x01);                     // streamID: STREAM_LOW
            LittleEndian.WriteUInt16(0x0008, pdu.packet);       // uncompressedLength
            pdu.packet.WriteByte(0x1F);                     // PDUTYPE2_SYNCHRONIZE
            pdu.packet.WriteByte(0x00);                     // compressedType
            LittleEndian.WriteUInt16(0x0000, pdu.packet);       // compressedLength (untouched)

            // Synchronize PDU Data
            LittleEndian.WriteUInt16(0x0001, pdu.packet);
            LittleEndian.WriteUInt16(originatorId, pdu.packet);

            pdu.encryptedPacket = pdu.packet.GetBuffer();
            Array.Resize(ref pdu.encryptedPacket, (int)pdu.packet.Length);

            byte[] dataSignatureLength = BitConverter.GetBytes(pdu.encryptedPacket.Length);
            byte[] dataSignatureCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);

            pdu.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataSignatureLength, pdu.encryptedPacket, dataSignatureCount);

            pdu.encryptedPacket = rc4.Encrypt(clientEncryptKey128, pdu.encryptedPacket);

            // Computed after encryption since RC4 output length is what gets framed.
            pdu.userDataValueLength = (UInt16)(4 + pdu.dataSignature.Length + pdu.encryptedPacket.Length);

            return pdu;
        }

        public override ushort RequestLength()
        {
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            ms.Write(dataSignature, 0, dataSignature.Length);
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }

    /// <summary>
    /// Encrypted message on a static virtual channel. It uses its own parms byte (0xF0) instead
    /// of that of the share data PDUs (0x70).
    /// </summary>
    public class VirtualChannelPDU : Request
    {
        private UInt16 initiator;
        private UInt16 channelId;

        private UInt16 userDataValueLength = 0x0000;

        private byte x224LengthIndicator = 0x02;
        private byte x224Type = 0xF0;
        private byte x224EOT = 0x80;
        private byte sendDataRequest = 0x64;
        private byte sendDataRequestParms = 0xF0;
        private UInt16 securityHeaderFlags = 0x0808;        // SEC_SECURE_CHECKSUM | SEC_ENCRYPT
        private UInt16 securityHeaderFlagsHi = 0x00;

        private byte[] dataSignature;

        private MemoryStream packet;
        private byte[] encryptedPacket;

        /// <summary>
        /// Wraps channelSpecificData in an eight-byte length and flags prefix, then signs and
        /// encrypts it as the share data PDUs do; channelId selects the channel the message is sent
        /// on.
        /// </summary>
        public static VirtualChannelPDU Create(uint version, UInt16 pduSource, UInt32 serverShareId,
                                                     RC4 rc4, byte[] macKey128, byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount,
                                                     UInt16 initiator, byte[] channelSpecificData, UInt16 channelId)
        {
            var pdu = new VirtualChannelPDU();
            pdu.initiator = initiator;
            pdu.channelId = channelId;

            pdu.packet = new MemoryStream();

            // The length counts only channelSpecificData, not the 8-byte prefix; 100 data bytes
            // give a 108-byte plaintext.
            LittleEndian.WriteUInt32((UInt32)channelSpecificData.Length, pdu.packet);    // length
            LittleEndian.WriteUInt32(0x00000003, pdu.packet);    // flags
            pdu.packet.Write(channelSpecificData, 0, channelSpecificData.Length);

            pdu.encryptedPacket = pdu.packet.GetBuffer();
            Array.Resize(ref pdu.encryptedPacket, (int)pdu.packet.Length);

            byte[] dataSignatureLength = BitConverter.GetBytes(pdu.encryptedPacket.Length);
            byte[] dataSignatureCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);

            // The signature covers the prefix and data together, taken before encryption.
            pdu.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataSignatureLength, pdu.encryptedPacket, dataSignatureCount);

            pdu.encryptedPacket = rc4.Encrypt(clientEncryptKey128, pdu.encryptedPacket);

            // The cast wraps for large payloads, so 4 plus signature plus ciphertext must stay
            // below 65536, and below 0x8000 for the bit 15 length flag to encode it.
            pdu.userDataValueLength = (UInt16)(4 + pdu.dataSignature.Length + pdu.encryptedPacket.Length);

            return pdu;
        }

        public override ushort RequestLength()
        {
            // Same 11 plus base 4 framing bytes as the share data PDUs.
            return (ushort)(11 + userDataValueLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] bytes = new byte[RequestLength()];
            MemoryStream ms = new MemoryStream(bytes);

            Serialize(ms);

            return bytes;
        }

        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);

            // DATA PDU
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);

            ms.WriteByte(sendDataRequest);

            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);

            ms.WriteByte(sendDataRequestParms);

            BigEndian.WriteUInt16((UInt16)(userDataValueLength | 0x8000), ms);

            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);

            // Signature then ciphertext, as counted in userDataValueLength.
            ms.Write(dataSignature, 0, dataSignature.Length);
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }
}
