using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Numerics;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    /// <summary>
    /// Sends a confirm active pdu to the server to negotiate connection capability sets. Part of the initialization handshake protocol.
    /// </summary>
    public class ConfirmActivePDU : Request
    {
        byte x224LengthIndicator = 0x02;
        byte x224Type = 0xF0;
        byte x224EOT = 0x80;
        byte sendDataRequest = 0x64;						    // MCS_SEND_DATA_REQUEST (110010XX where XX = UserData present (11) or not (00))
        byte sendDataRequestParms = 0x70;						// sendDataRequest parameters even number of bytes (01110000).  these are the sendDataRequestParms from msdn.
        ushort securityHeaderFlags = 0x0808;			        // Security header flags for the encrypted, signed packet.

        ushort initiator;
        ushort channelId;
        ushort userDataValueLength;
        ushort securityHeaderFlagsHi = 0;                       // High word of the security header flags.

        /// <summary>
        /// 8 BYTE value corresponding to the data 
        /// preceding the packet (mac signature)
        /// </summary>
        byte[] dataSignature;                                   // 64 bit signature.
        System.IO.MemoryStream confirmActivePacket;
        byte[] encryptedPacket;

        /// <summary>
        /// Serialize the given capability set.
        /// </summary>
        /// <param name="capabilitySets">Set of capability sets from server negotiation.</param>
        /// <param name="type">Type of capability set to add to serialized stream.</param>
        /// <param name="ms">Stream to write set to.</param>
        private static void SerializeCapabilitySet(Dictionary<ushort, CapabilitySet> capabilitySets, ushort type, MemoryStream ms)
        {
            // Types the server did not send are filled in with factory defaults, so every base set
            // is always written.
            CapabilitySet capabilitySet = null;
            if (!capabilitySets.TryGetValue(type, out capabilitySet))
            {
                capabilitySet = CapabilitySetFactory.Create(type);
            }
            capabilitySet.Serialize(ms);
        }

        /// <summary>
        /// Create a confirm active pdu with the given values.
        /// </summary>
        /// <param name="capabilitySets"></param>
        /// <param name="rc4"></param>
        /// <param name="macKey128"></param>
        /// <param name="clientEncryptKey128"></param>
        /// <param name="clientEncryptCheckSumUseCount"></param>
        /// <param name="initiator"></param>
        /// <param name="channelId"></param>
        /// <returns></returns>
        public static ConfirmActivePDU Create(uint version, ushort pduSource, uint serverShareId, ushort originatorId, Dictionary<ushort, CapabilitySet> capabilitySets, RC4 rc4, 
                                              Byte[] macKey128, Byte[] clientEncryptKey128, int clientEncryptCheckSumUseCount, 
                                              UInt16 initiator, UInt16 channelId)
        {
            ASCIIEncoding ascii = new ASCIIEncoding();

            // Create the packet.
            ConfirmActivePDU confirmActivePDU = new ConfirmActivePDU();
            confirmActivePDU.initiator = initiator;
            confirmActivePDU.channelId = channelId;
            // Start the confirm active PDU.
            confirmActivePDU.confirmActivePacket = new System.IO.MemoryStream();
            
            // CONFIRM ACTIVE PDU - Payload of the PDU
            string sourceDesc = "UBIVRDP" + '\0'; 
            ushort sourceDescLength = (ushort)(ascii.GetByteCount(sourceDesc));

            System.IO.MemoryStream capabilityStream = new System.IO.MemoryStream();
            // 16 is the number of sets always written below. Each optional set adds one, so this
            // count must change with any edit to the fixed list.
            ushort numberCapabilities = 16;

            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_GENERAL, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAP, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_ORDER, capabilityStream);
            // Only one of the two bitmap cache types is sent, so the base count stays 16 either
            // way.
            if (version >= RDPProtocol.RDPCalrevelClientVersion)
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAPCACHE_REV2, capabilityStream);
            }
            else
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAPCACHE, capabilityStream);
            }
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_POINTER, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_INPUT, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_BRUSH, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_GLYPHCACHE, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_VIRTUALCHANNEL, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_SOUND, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_SHARE, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_FONT, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_CONTROL, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_COLORCACHE, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_WINDOWACTIVATION, capabilityStream);
            SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_OFFSCREENCACHE, capabilityStream);
        
            // These sets are sent only when the server offered them, because no default is created
            // for them.
            if (capabilitySets.ContainsKey(CapabilitySet.CapabilitySetType.CAPSTYPE_LARGE_POINTER))
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_LARGE_POINTER, capabilityStream);
                ++numberCapabilities;
            }
            if (capabilitySets.ContainsKey(CapabilitySet.CapabilitySetType.CAPSTYPE_MULTIFRAGMENTUPDATE))
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_MULTIFRAGMENTUPDATE, capabilityStream);
                ++numberCapabilities;
            }
            if (capabilitySets.ContainsKey(CapabilitySet.CapabilitySetType.CAPSTYPE_SURFACE_COMMANDS))
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_SURFACE_COMMANDS, capabilityStream);
                ++numberCapabilities;
            }
            if (capabilitySets.ContainsKey(CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAP_CODECS))
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAP_CODECS, capabilityStream);
                ++numberCapabilities;
            }
            if (capabilitySets.ContainsKey(CapabilitySet.CapabilitySetType.CAPSTYPE_FRAME_ACKNOWLEDGE))
            {
                SerializeCapabilitySet(capabilitySets, CapabilitySet.CapabilitySetType.CAPSTYPE_FRAME_ACKNOWLEDGE, capabilityStream);
                ++numberCapabilities;
            }

            byte[] capabilityArray = capabilityStream.GetBuffer();
            Array.Resize(ref capabilityArray, (int)capabilityStream.Length);

            // Adds 4 for the count word and pad word written before the capability data.
            ushort lengthCombinedCapabilities = (ushort)(capabilityArray.Length + 4);
            ushort sessionIdCapabilities = 0;

            // 16 covers the six header fields written below plus the count and pad words. For a
            // 100-byte capability block, that is 16 + 8 + 104 = 128.
            ushort Length = (ushort)(16 + sourceDescLength + lengthCombinedCapabilities);
            LittleEndian.WriteUInt16(Length, confirmActivePDU.confirmActivePacket); // 2 BYTES - PDU length
            LittleEndian.WriteUInt16(0x0013, confirmActivePDU.confirmActivePacket); // 2 BYTES PDU Type (0x0013 with protocol version 1)
            LittleEndian.WriteUInt16((ushort)pduSource, confirmActivePDU.confirmActivePacket); // 2 BYTES - PDU Source (initiator)
            LittleEndian.WriteUInt32((uint)serverShareId, confirmActivePDU.confirmActivePacket); // 4 BYTES - Share ID from server 
            LittleEndian.WriteUInt16((ushort)originatorId, confirmActivePDU.confirmActivePacket); // 2 BYTES - originatorId
            LittleEndian.WriteUInt16(sourceDescLength, confirmActivePDU.confirmActivePacket); // 2 BYTES -  lengthSourceDescriptor - Source Description Length
            LittleEndian.WriteUInt16((ushort)lengthCombinedCapabilities, confirmActivePDU.confirmActivePacket); // 2 BYTES - lengthCombinedCapabilities
            confirmActivePDU.confirmActivePacket.Write(ascii.GetBytes(sourceDesc), 0, ascii.GetByteCount(sourceDesc)); // sourceDescriptor
            LittleEndian.WriteUInt16(numberCapabilities, confirmActivePDU.confirmActivePacket); // 2 BYTES - numberCapabilities
            LittleEndian.WriteUInt16(sessionIdCapabilities, confirmActivePDU.confirmActivePacket); // 2 BYTES - pad2OctetsB
            confirmActivePDU.confirmActivePacket.Write(capabilityArray, 0, capabilityArray.Length);

            // Convert to normal non-security packet and encrypt before sending.
            confirmActivePDU.encryptedPacket = confirmActivePDU.confirmActivePacket.GetBuffer();
            System.Array.Resize(ref confirmActivePDU.encryptedPacket, (int)confirmActivePDU.confirmActivePacket.Length);
            byte[] dataLength = BitConverter.GetBytes(confirmActivePDU.encryptedPacket.Length);
            byte[] updateCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);
            // The MAC is computed over the plaintext before RC4 replaces it.
            confirmActivePDU.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataLength, confirmActivePDU.encryptedPacket, updateCount);
            confirmActivePDU.encryptedPacket = rc4.Encrypt(clientEncryptKey128, confirmActivePDU.encryptedPacket);
            confirmActivePDU.userDataValueLength = (ushort)(4 + confirmActivePDU.dataSignature.Length + confirmActivePDU.encryptedPacket.Length);
            return confirmActivePDU;
        }

        /// <summary>
        /// Length of the request
        /// </summary>
        /// <returns></returns>
        public override ushort RequestLength() { return (ushort)(11 + this.userDataValueLength + base.RequestLength()); }

        /// <summary>
        /// Serialize the PDU to bytes.
        /// </summary>
        /// <returns></returns>
        public override Byte[] AsBytes()
        {
            Byte[] pduBytes = new Byte[RequestLength()];
            MemoryStream ms = new MemoryStream(pduBytes);
            Serialize(ms);
            return pduBytes;
        }

        /// <summary>
        /// Serialize the PDU to the specified stream.
        /// </summary>
        /// <param name="ms">Stream to serialze the PDU to.</param>
        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);
            ms.WriteByte(sendDataRequest);
            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);
            ms.WriteByte(sendDataRequestParms);
            BigEndian.WriteUInt16((ushort)(userDataValueLength | 0x8000), ms); // 16 BIT - the length of the userData payload.  BigEndian/2 bytes
            LittleEndian.WriteUInt16(securityHeaderFlags, ms);
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms);
            ms.Write(dataSignature, 0, dataSignature.Length); // 8 bytes - signature
            ms.Write(encryptedPacket, 0, encryptedPacket.Length);
        }
    }
}
