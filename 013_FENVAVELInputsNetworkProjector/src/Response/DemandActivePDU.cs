using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Linq;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Server Demand Active
    /// The Server Demand Active PDU is a data encapsulation structure used by the RDP security layer. 
    /// This structure comprises the Server Demand Active Parameter Set (section 1.3.2). TS_DEMAND_ACTIVE_PDU, 
    /// followed by an embedded security header structure (if the PDU was sent through RDP security layer).
    /// </summary>
    public class DemandActivePDU : Response
    {
        ushort initiator;
        ushort channelId;
        ushort pduSource;
        uint shareId;

        public ushort Initiator() { return initiator; }
        public ushort ChannelId() { return channelId; }
        public ushort PDUSource() { return pduSource; }
        public uint ShareId() { return shareId; }
        public Dictionary<ushort, CapabilitySet> CapabilitySets() { return capabilitySets; }

        Dictionary<ushort, CapabilitySet> capabilitySets = new Dictionary<ushort, CapabilitySet>();

        public static DemandActivePDU FromNetworkStream(NetworkStream ns, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            DemandActivePDU demandPDU = new DemandActivePDU();
            try
            {
                //TPKT automatically read by parent
                Response.FromNetworkStream(demandPDU, ns);
                ushort packetLen = demandPDU.ResponseLength();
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

                start += 8;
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
                demandPDU.initiator = BigEndian.ReadUInt16(ns);
                demandPDU.channelId = BigEndian.ReadUInt16(ns);
                ns.ReadByte();
                ushort length = (ushort)ns.ReadByte();
                if (length <= 0)
                {
                    return null;
                }
                if ((length & (ushort)0x80) == (ushort)0x80)
                {
                    length <<= 8;
                    length |= (ushort)ns.ReadByte();
                    length &= (ushort)0x7FFF;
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

                LittleEndian.ReadUInt16(ms); // totalLength
                if ((LittleEndian.ReadUInt16(ms) & 0x01) != 1)
                {
                    return null;
                }
                demandPDU.pduSource = LittleEndian.ReadUInt16(ms);
                demandPDU.shareId = LittleEndian.ReadUInt32(ms);
                ushort sourceDescLength = LittleEndian.ReadUInt16(ms);
                LittleEndian.ReadUInt16(ms);
                junk = new byte[(int)sourceDescLength];
                ms.Read(junk, 0, (int)sourceDescLength);
                ushort numberCapabilities = LittleEndian.ReadUInt16(ms);
                junk = new byte[2];
                ms.Read(junk, 0, junk.Length);

                while (numberCapabilities-- > 0)
                {
                    CapabilitySet capset = ReadCapability(ms);
                    if (capset == null)
                    {
                        return null;
                    }
                    demandPDU.capabilitySets.Add(capset.Type(), capset);
                }
            }
            catch (SystemException)
            {
                return null;
            }

            return demandPDU;
        }

        public static DemandActivePDU FromResponse(Response r)
        {
            DemandActivePDU demandPDU = new DemandActivePDU();
            try
            {
                MemoryStream ms = r.PduMemoryStream;
                demandPDU.pduSource = r.ShareControlPDUSource;
                demandPDU.shareId = LittleEndian.ReadUInt32(ms);
                ushort sourceDescLength = LittleEndian.ReadUInt16(ms);
                LittleEndian.ReadUInt16(ms); // lengthCombinedCapabilities
                byte[] junk = new byte[(int)sourceDescLength];
                ms.Read(junk, 0, (int)sourceDescLength);
                ushort numberCapabilities = LittleEndian.ReadUInt16(ms);
                junk = new byte[2];
                ms.Read(junk, 0, junk.Length);
                while (numberCapabilities-- > 0)
                {
                    CapabilitySet capset = ReadCapability(ms);
                    if (capset == null)
                    {
                        return null;
                    }
                    demandPDU.capabilitySets.Add(capset.Type(), capset);
                }
            }
            catch (SystemException)
            {
                return null;
            }

            return demandPDU;
        }

        private static CapabilitySet ReadCapability(MemoryStream ms)
        {
            return CapabilitySetFactory.Create(LittleEndian.ReadUInt16(ms), ms);
        }
    }
}
