/*
 * Recognises a synchronize data PDU in two ways. FromNetworkStream parses a whole packet from the
 * socket and checks running lengths against the TPKT length. It decrypts and verifies the payload
 * when flagged, then validates the share control type, the share data type and a message type of
 * 1, discarding most other fields. FromResponse reads only the two 16-bit body words left after
 * ResponseFactory has consumed the headers. Both return null on any mismatch or SystemException,
 * and only FromNetworkStream sets initiator and channelId.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class SynchronizePDU : Response
    {
        ushort initiator;
        ushort channelId;

        public static SynchronizePDU FromNetworkStream(NetworkStream ns, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            SynchronizePDU synchPDU = new SynchronizePDU();
            try
            {
                Response.FromNetworkStream(synchPDU, ns);
                UInt16 responseLength = synchPDU.ResponseLength();
                // Packets shorter than 11 bytes are rejected before anything past the TPKT header
                // is read.
                if (responseLength < 11)
                {
                    return null;
                }
                // Running count of bytes the packet must hold: 4 TPKT plus 3 X.224 bytes gives 7.
                // The MCS choice, initiator, channel, priority and length then add 7, and the user
                // data adds dataLength. For example, dataLength 22 needs responseLength of at
                // least 36.
                ushort actualResponseLength = 7; //Length Fixed. See Below
                byte[] fastPath;
                // The 3 bytes after the TPKT header are read into fastPath only to advance the
                // socket; nothing inspects them.
                if (!ReadBytes(3, responseLength, actualResponseLength, ns, out fastPath))
                {
                    return null;
                }

                actualResponseLength += 7;
                if (responseLength < actualResponseLength)
                {
                    return null;
                }

                var t = (byte)ns.ReadByte();
                // Masking with 0xFC before shifting keeps the upper six bits, the same PDU type
                // test as IsSendDataIndication.
                if ((0xFC & t) >> 2 != (byte)PacketTypes.RDP_PDU_DATA)
                {
                    return null;
                }

                synchPDU.initiator = BigEndian.ReadUInt16(ns);
                synchPDU.channelId = BigEndian.ReadUInt16(ns);
                // The priority and segmentation byte is read and dropped.
                ns.ReadByte();

                // Only the single-byte length form is read here. Because a byte is never negative,
                // the <= 0 test rejects only 0.
                byte dataLength = (byte)ns.ReadByte();
                if (dataLength <= 0)
                {
                    return null;
                }

                actualResponseLength += dataLength;
                if (responseLength < actualResponseLength)
                {
                    return null;
                }

                ushort flags = LittleEndian.ReadUInt16(ns);
                ushort flagsHi = LittleEndian.ReadUInt16(ns);

                MemoryStream pdu;
                if ((flags & (ushort)SecurityHeaderFlags.SEC_ENCRYPT) == (ushort)SecurityHeaderFlags.SEC_ENCRYPT)
                {
                    //RC4 Encrypted. Signature: HMAC_MD5. SignatureLength: 8
                    byte[] signature = new byte[8];
                    Utils.Read(signature, signature.Length, ns);

                    // The payload is dataLength minus 4 header and 8 signature bytes. Below 12 the
                    // array size is negative and new byte[] throws, which the catch turns into
                    // null.
                    byte[] encryptedString = new byte[dataLength - 4 - 8];
                    Utils.Read(encryptedString, encryptedString.Length, ns);

                    encryptedString = rc4.Decrypt(clientDecryptKey128, encryptedString);
                    byte[] encryptedStringLength = BitConverter.GetBytes(encryptedString.Length);
                    byte[] clientDecryptCheckSumUseCountBytes = BitConverter.GetBytes(clientDecryptCheckSumUseCount);
                    byte[] computedSignature;
                    // As in Response.ReadPDU, the use count is added to the salted MAC only when
                    // SEC_SECURE_CHECKSUM is set.
                    if ((flags & (ushort)SecurityHeaderFlags.SEC_SECURE_CHECKSUM) == (ushort)SecurityHeaderFlags.SEC_SECURE_CHECKSUM)
                    {
                        computedSignature = NonFIPSHelpers.SaltedMAC(macKey128, encryptedStringLength, encryptedString, clientDecryptCheckSumUseCountBytes);
                    }
                    else
                    {
                        computedSignature = NonFIPSHelpers.SaltedMAC(macKey128, encryptedStringLength, encryptedString); ;
                    }
                    if (!signature.SequenceEqual(computedSignature))
                    {
                        return null;
                    }
                    pdu = new MemoryStream(encryptedString);
                }
                else
                {
                    byte[] encryptedString = new byte[dataLength - 4];
                    Utils.Read(encryptedString, encryptedString.Length, ns);
                    pdu = new MemoryStream(encryptedString);
                }

                // The share control total length must be nonzero.
                if (LittleEndian.ReadUInt16(pdu) <= 0)
                {
                    return null;
                }

                // The share control type must be a data PDU; otherwise the packet is not a
                // synchronize PDU.
                if (LittleEndian.ReadUInt16(pdu) != (UInt16)ShareControlHeaderPDUs.PDUTYPE_DATAPDU)
                {
                    return null;
                }

                // Skips the share control source word.
                LittleEndian.ReadUInt16(pdu); //Skip Whatever

                LittleEndian.ReadUInt32(pdu); // ShareId

                // Skips the pad and stream id bytes.
                pdu.ReadByte();
                pdu.ReadByte();

                // The uncompressed length must be nonzero.
                if (LittleEndian.ReadUInt16(pdu) <= 0)
                {
                    return null;
                }

                if ((byte)pdu.ReadByte() != (byte) ShareDataHeaderPDUType2.PDUTYPE2_SYNCHRONIZE)
                {
                    return null;
                }

                // Skips the compressed type byte, then the compressed length word.
                pdu.ReadByte();

                LittleEndian.ReadUInt16(pdu);

                // The message type word must equal 1; the word after it is read and dropped.
                if (LittleEndian.ReadUInt16(pdu) != 1)
                {
                    return null;
                }

                LittleEndian.ReadUInt16(pdu);
            }
            catch (SystemException se)
            {
                return null;
            }
            return synchPDU;
        }
        /// <summary>
        /// Uses a fresh instance rather than the copy constructor, so the header fields stay at
        /// their defaults. The stream must already be past the share data header, as
        /// ResponseFactory leaves it.
        /// </summary>
        public static SynchronizePDU FromResponse(Response r)
        {
            SynchronizePDU synchPDU = new SynchronizePDU();

            MemoryStream pdu = r.PduMemoryStream;

            try
            {
                if (LittleEndian.ReadUInt16(pdu) != 1)
                {
                    return null;
                }
                LittleEndian.ReadUInt16(pdu);
            }
            catch (SystemException se)
            {
                return null;
            }
            return synchPDU;
        }
    }
}
