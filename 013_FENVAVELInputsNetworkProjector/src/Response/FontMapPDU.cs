using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Server Font Map
    /// The Server Font Map PDU is sent from the server to the client after the Client Font List PDU.
    /// TS_FONT_MAP_PDU (TS_SHAREDATAHEADER) followed by trailing field numberEntries.
    /// </summary>
    public class FontMapPDU : Response
    {
        ushort initiator;
        ushort channelId;

        public static FontMapPDU FromNetworkStream(NetworkStream ns, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            FontMapPDU fmPDU = new FontMapPDU();
            try
            {
                Response.FromNetworkStream(fmPDU, ns);
                ushort packetLen = fmPDU.ResponseLength();
                if (packetLen < 11)
                {
                    return null;
                }
                ushort start = 7;
                byte[] junk = null;
                if (!ReadBytes(3, packetLen, start, ns, out junk))
                {
                    return null;
                }
                start += 7;
                if (packetLen < start)
                {
                    return null;
                }
                //DataPDU - ShareControlPDUType
                byte firstByte = (byte)ns.ReadByte();
                int shareControlPDUType = (((firstByte & 0xfc) >> 2));
                if (shareControlPDUType != 26)
                {
                    return null;
                }
                fmPDU.initiator = BigEndian.ReadUInt16(ns);
                fmPDU.channelId = BigEndian.ReadUInt16(ns);
                ns.ReadByte();
                byte length = (byte)ns.ReadByte();
                if (length <= 0)
                {
                    return null;
                }
                start += length;
                if (packetLen < start)
                {
                    return null;
                }
                ushort flags = LittleEndian.ReadUInt16(ns);
                LittleEndian.ReadUInt16(ns); // flags hi
                MemoryStream ms;
                if ((flags & (ushort)SecurityHeaderFlags.SEC_ENCRYPT) == (ushort)SecurityHeaderFlags.SEC_ENCRYPT)
                {
                    byte[] hashSignature = new byte[8];
                    Utils.Read(hashSignature, hashSignature.Length, ns);
                    byte[] encryptedPayloadMo = new byte[length - 4 - 8];
                    Utils.Read(encryptedPayloadMo, encryptedPayloadMo.Length, ns);
                    encryptedPayloadMo = rc4.Decrypt(clientDecryptKey128, encryptedPayloadMo);
                    byte[] dataSig = BitConverter.GetBytes(encryptedPayloadMo.Length);
                    byte[] preByteSequence = BitConverter.GetBytes(clientDecryptCheckSumUseCount);
                    byte[] sig;
                    if ((flags & (ushort)SecurityHeaderFlags.SEC_SECURE_CHECKSUM) == (ushort)SecurityHeaderFlags.SEC_SECURE_CHECKSUM)
                    {
                        sig = NonFIPSHelpers.SaltedMAC(macKey128, dataSig, encryptedPayloadMo, preByteSequence);
                    }
                    else
                    {
                        sig = NonFIPSHelpers.SaltedMAC(macKey128, dataSig, encryptedPayloadMo);
                    }
                    if (!hashSignature.SequenceEqual(sig))
                    {
                        return null;
                    }
                    ms = new MemoryStream(encryptedPayloadMo);
                }
                else
                {
                    byte[] payload = new byte[length - 4];
                    Utils.Read(payload, payload.Length, ns);
                    ms = new MemoryStream(payload);
                }

                ushort totalLength = LittleEndian.ReadUInt16(ms);
                if (totalLength <= 0)
                {
                    return null;
                }
                ushort msgType = LittleEndian.ReadUInt16(ms);
                if (msgType != 0x17)
                {
                    return null;
                }
                LittleEndian.ReadUInt16(ms); // pduSource
                LittleEndian.ReadUInt32(ms); // shareId
                ms.ReadByte();
                ms.ReadByte();

                ushort length2 = LittleEndian.ReadUInt16(ms);
                if (length2 <= 0)
                {
                    return null;
                }

                //ShareDataHeader - pduType2
                if (ms.ReadByte() != 40)
                {
                    return null;
                }
                ms.ReadByte();
                LittleEndian.ReadUInt16(ms);
                LittleEndian.ReadUInt16(ms); // numberEntries
                LittleEndian.ReadUInt16(ms); // totalNumEntries
                LittleEndian.ReadUInt16(ms); // mapFlags
                LittleEndian.ReadUInt16(ms); // entrySize
            }
            catch (SystemException)
            {
                return null;
            }

            return fmPDU;
        }

        public static FontMapPDU FromResponse(Response r)
        {
            FontMapPDU fmPDU = new FontMapPDU();
            try
            {
                MemoryStream ms = r.PduMemoryStream;
                LittleEndian.ReadUInt16(ms); // numberEntries
                LittleEndian.ReadUInt16(ms); // totalNumEntries
                LittleEndian.ReadUInt16(ms); // mapFlags
                LittleEndian.ReadUInt16(ms); // entrySize
            }
            catch (SystemException)
            {
                return null;
            }

            return fmPDU;
        }
    }
}
