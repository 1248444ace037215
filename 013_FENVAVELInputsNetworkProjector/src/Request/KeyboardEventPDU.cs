/*
 * Builds a fast-path keyboard input event with one event: a masked flags byte and a scan code,
 * signed with SaltedMAC and encrypted with RC4 using caller-supplied keys and use count. Create
 * stores the total size in the base length field, AsBytes allocates exactly that, and Serialize
 * writes the base header, then the signature and ciphertext with no further headers.
 */
using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    //
    // FASTPath
    //
    public class KeyboardEventPDU : FastRequest
    {
        byte[] dataSignature = null;
        MemoryStream packet;
        byte[] encryptedPacket = null;

        public static KeyboardEventPDU Create(RC4 rc4, byte[] macKey128, 
                                                    byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount, byte eventFlags, byte scanCode)
        {
            KeyboardEventPDU fp = new KeyboardEventPDU();
            
            byte numEvents = 1;
            // The event count goes into bits 2 and up of the header byte, so one event ORs in
            // 0x04.
            fp.fpInputHeader |= (byte)(numEvents << 2);
            
            fp.packet = new MemoryStream();

            byte eventFlagsBit = (byte)(0);
            // Only the low five bits survive. For example, flags 0x21 become 0x01.
            eventFlags &= (byte)(0x1f); // keep the five low bits of the keyboard flags
            eventFlagsBit |= eventFlags;
            fp.packet.WriteByte(eventFlagsBit);
            fp.packet.WriteByte(scanCode);
            #region encrypt
            fp.encryptedPacket = fp.packet.GetBuffer();
            Array.Resize<byte>(ref fp.encryptedPacket, (int)fp.packet.Length); // GetBuffer returns the whole capacity - trim to the written length
            // The 2-byte plaintext length and the use count become 4-byte host-order arrays for
            // the MAC.
            byte[] BContentLength = BitConverter.GetBytes(fp.encryptedPacket.Length);
            byte[] BEncryptionCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);
            // The signature is taken over the two plaintext bytes before they are encrypted.
            fp.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, BContentLength, fp.encryptedPacket, BEncryptionCount);
            fp.encryptedPacket = rc4.Encrypt(clientEncryptKey128, fp.encryptedPacket);
            #endregion encrypt
            // The base header size from RequestLength plus the signature and ciphertext. AsBytes
            // sizes its buffer from this, so Create must run first.
            fp.length = (ushort)(fp.RequestLength() + fp.dataSignature.Length + fp.encryptedPacket.Length);
            return fp;
        }

        public override byte[] AsBytes()
        {
            byte[] b = new byte[this.length];
            MemoryStream ms = new MemoryStream(b);
            this.Serialize(ms);
            return b;
        }
        
        public override void Serialize(MemoryStream ms)
        {
            // The base header is written first, and its size is part of length.
            base.Serialize(ms);
            // FASTPATH: dataSignature and encrypted packet follow the header directly
            ms.Write(this.dataSignature, 0, this.dataSignature.Length);
            ms.Write(this.encryptedPacket, 0, this.encryptedPacket.Length);
        }
    }
}
