using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Control Response
    /// The Control PDU is sent by the server to the client in response to a Control Request PDU. There is only one type of Control Response PDU, specified using theaction field.
    /// (action = CTRLACTION_GRANTED_CONTROL(2))
    /// Contains the fully qualified T.128 section 8.1.1.1 Control PDU Data structure (section 2.2.1.15.1) defined in [T128], followed by the trailing fields controlId and
    /// dtStart(present in the Encrypted AND MAC’ed RESPONSE block). 
    /// </summary>
    public class GrantedControlPDU : Response
    {
        ushort initiator;
        ushort channelId;

        public static GrantedControlPDU FromNetworkStream(NetworkStream ns, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            GrantedControlPDU encResPDU = new GrantedControlPDU();
            try
            {
                Response.FromNetworkStream(encResPDU, ns);
                ushort packetLen = encResPDU.ResponseLength();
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
                encResPDU.initiator = BigEndian.ReadUInt16(ns);
                encResPDU.channelId = BigEndian.ReadUInt16(ns);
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
                if (ms.ReadByte() != 20)
                {
                    return null;
                }
                ms.ReadByte();
                LittleEndian.ReadUInt16(ms);
                //ControlPDU - action
                if (LittleEndian.ReadUInt16(ms) != 0x02)
                {
                    return null;
                }
                LittleEndian.ReadUInt16(ms);
                LittleEndian.ReadUInt32(ms);
            }
            catch (SystemException)
            {
                return null;
            }

            return encResPDU;
        }

        public static GrantedControlPDU FromResponse(Response r)
        {
            GrantedControlPDU grantedControlPDU = new GrantedControlPDU();
            try
            {
                MemoryStream ms = r.PduMemoryStream;
                LittleEndian.ReadUInt16(ms);
                LittleEndian.ReadUInt32(ms);
            }
            catch (SystemException)
            {
                return null;
            }

            return grantedControlPDU;
        }
    }
}
