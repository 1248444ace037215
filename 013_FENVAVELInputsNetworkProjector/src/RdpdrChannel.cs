/*
 * Implements the client side of a device-redirection static virtual channel: it parses PDUs the
 * server sends on one channel id and answers each recognized one by building a little-endian reply
 * in a MemoryStream and handing it to the shared RDPProtocol. The server announce is answered with
 * an id confirm plus a name request, and a capability request is answered with a client capability
 * set. A client-id confirm is answered with an empty device list. Version and client id are kept
 * between messages, and server capabilities gather in a dictionary that the capability reply later
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FENVAVEL.Inputs.NetworkProjector
{
    public class RdpdrChannel : IStaticVirtualChannel
    {
        /// <summary>
        /// Every outgoing PDU is sent through this protocol object on channelId, so both are fixed
        /// at construction.
        /// </summary>
        private RDPProtocol rdp;
        private ushort channelId;

        /// <summary>
        /// These three values are set by whichever of the announce or the client-id confirm arrives
        /// last; the announce reply echoes the announce's values.
        /// </summary>
        private ushort versionMajor;
        private ushort versionMinor;
        private uint clientId;

        /// <summary>
        /// Keyed by capability type and filled only by ProcessServerCoreCapabilityRequest;
        /// Dictionary.Add throws ArgumentException if a type appears again, even in a later
        /// request, because the map is never cleared.
        /// </summary>
        private Dictionary<ushort, Capability> serverCoreCapabilities;

        public RdpdrChannel(RDPProtocol rdp, ushort channelId)
        {
            this.rdp = rdp;
            this.channelId = channelId;
            serverCoreCapabilities = new Dictionary<ushort, Capability>();
        }

        /// <summary>
        /// 处理接收到的消息
        /// </summary>
        /// <param name="pdu"></param>
        public void Process(Response.VirtualChannelPDU pdu)
        {
            MemoryStream ms = pdu.PduMemoryStream;

            // The component is read only to advance the stream; the packet id alone picks the
            // handler.
            UInt16 component = LittleEndian.ReadUInt16(ms);
            UInt16 packetTypeFlags = LittleEndian.ReadUInt16(ms);

            switch(packetTypeFlags)
            {
                case (ushort)PacketType.PAKID_CORE_CLIENTID_CONFIRM:
                    ProcessServerClientIdConfirm(ms);
                    break;
                case (ushort)PacketType.PAKID_CORE_SERVER_ANNOUNCE:
                    ProcessServerAnnounce(ms);
                    break;
                case (ushort)PacketType.PAKID_CORE_SERVER_CAPABILITY:
                    ProcessServerCoreCapabilityRequest(ms);
                    break;
                default:
                    // Any packet id other than the three handled ones throws, so the caller sees
                    // an exception rather than a silent drop.
                    throw new System.MissingMemberException();
            }
        }

        private void ProcessServerAnnounce(MemoryStream ms)
        {
            // Reads 2+2+4 bytes after the shared header, then replies with the announce reply
            // before the name request.
            versionMajor = LittleEndian.ReadUInt16(ms);
            versionMinor = LittleEndian.ReadUInt16(ms);
            clientId = LittleEndian.ReadUInt32(ms);
            SendClientAnnounceReply();
            SendClientNameRequest();
        }

        private void SendClientAnnounceReply()
        {
            MemoryStream clientAnnounceReply = new MemoryStream();
            WriteSharedHeader(clientAnnounceReply, (ushort)PacketType.PAKID_CORE_CLIENTID_CONFIRM);
            LittleEndian.WriteUInt16(versionMajor, clientAnnounceReply);
            LittleEndian.WriteUInt16(versionMinor, clientAnnounceReply);
            LittleEndian.WriteUInt32(clientId, clientAnnounceReply);
            SendVirtualChannelPDU(clientAnnounceReply);
        }

        private void SendClientNameRequest()
        {
            MemoryStream clientNameRequest = new MemoryStream();
            WriteSharedHeader(clientNameRequest, (ushort)PacketType.PAKID_CORE_CLIENT_NAME);

            LittleEndian.WriteUInt32(1, clientNameRequest); //指示客户端的Unicode标志位，1表示使用Unicode
            LittleEndian.WriteUInt32(0, clientNameRequest); //客户端计算机域名的代码页
            // A terminating null is appended so that both the written length and the bytes include
            // it; for a name "PC" that is 3 UTF-16 units, 6 bytes.
            string machineName = System.Environment.MachineName;
            machineName += "\0";

            // The default UnicodeEncoding is little-endian UTF-16 and GetBytes emits no byte-order
            // mark, so only the name's bytes are written.
            UnicodeEncoding unicodeEncoding = new UnicodeEncoding();

            // The length is a 32-bit count of UTF-16 bytes.
            LittleEndian.WriteUInt32((uint)unicodeEncoding.GetByteCount(machineName), clientNameRequest); //客户端计算机名称长度
            clientNameRequest.Write(unicodeEncoding.GetBytes(machineName), 0, unicodeEncoding.GetByteCount(machineName));

            SendVirtualChannelPDU(clientNameRequest);
        }

        /// <summary>
        /// 写入基本的协议头信息
        /// </summary>
        /// <param name="ms"></param>
        /// <param name="packetId"></param>
        private void WriteSharedHeader(MemoryStream ms, ushort packetId)
        {
            // Every outgoing PDU starts with these 4 bytes: the core component, then the packet
            // id.
            LittleEndian.WriteUInt16((ushort)Component.RDPDR_CTYP_CORE, ms);
            LittleEndian.WriteUInt16(packetId, ms);
        }

        //向服务器发送虚拟通道协议数据单元
        private void SendVirtualChannelPDU(MemoryStream ms)
        {
            // ToArray returns the whole buffer whatever the stream position, so callers need not
            // rewind.
            byte[] data = ms.ToArray();
            rdp.SendVirtualChannelPDU(data, channelId);
        }

        /// <summary>
        /// 处理服务端发送的能力请求
        /// </summary>
        /// <param name="ms"></param>
        private void ProcessServerCoreCapabilityRequest(MemoryStream ms)
        {
            //读取属性的个数
            ushort numCapabilities = LittleEndian.ReadUInt16(ms);
            // The two padding bytes are skipped so the first capability type lines up.
            LittleEndian.ReadUInt16(ms); //读取Padding属性

            // Counts down the server's declared number of sets; with zero sets the map stays as it
            // was and a reply is still attempted.
            for(; numCapabilities > 0; numCapabilities--)
            {
                ushort type = LittleEndian.ReadUInt16(ms);

                switch(type){
                    case (ushort)CapabilityType.CAP_GENERAL_TYPE:
                        // The general set is parsed field by field so it can be serialized back in
                        // the reply.
                        serverCoreCapabilities.Add(type, GeneralCapability.FromStream(type, ms));
                        break;
                    case (ushort)CapabilityType.CAP_PRINTER_TYPE:
                    case (ushort)CapabilityType.CAP_PORT_TYPE:
                    case (ushort)CapabilityType.CAP_DRIVE_TYPE:
                    case (ushort)CapabilityType.CAP_SMARTCARD_TYPE:
                        // For these types only the length and version are read.
                        serverCoreCapabilities.Add(type, Capability.FromStream(type, ms));
                        break;
                    default:
                        throw new System.MissingMemberException();
                }
            }

            SendClientCoreCapability();
        }

        private void SendClientCoreCapability()
        {
            MemoryStream setCapabilityResponse = new MemoryStream();
            WriteSharedHeader(setCapabilityResponse, (ushort)PacketType.PAKID_CORE_CLIENT_CAPABILITY);
            // The reply always declares exactly one capability set, the general one.
            LittleEndian.WriteUInt16(1, setCapabilityResponse);
            LittleEndian.WriteUInt16(0, setCapabilityResponse); //Padding

            Capability serverGeneralCapability;
            // If the server sent no general set, nothing is sent at all.
            if(serverCoreCapabilities.TryGetValue((ushort)CapabilityType.CAP_GENERAL_TYPE, out serverGeneralCapability)){
                var generalCapability = (GeneralCapability)serverGeneralCapability;
                if (generalCapability != null)
                {
                    generalCapability.Serialize(setCapabilityResponse);
                    SendVirtualChannelPDU(setCapabilityResponse);
                }
            }
        }

        /// <summary>
        /// 处理服务端返回的客户端id
        /// </summary>
        /// <param name="ms"></param>
        private void ProcessServerClientIdConfirm(MemoryStream ms)
        {
            //读取该消息来源的通信组件的协议版本
            versionMajor = LittleEndian.ReadUInt16(ms);
            // Same layout as the announce body: major, minor, then a 32-bit client id.
            versionMinor = LittleEndian.ReadUInt16(ms);

            //读取组件授予的客户端id
            clientId = LittleEndian.ReadUInt32(ms);

            //发送ClientDeviceListAnnouncePDU
            SendClientDeviceListAnnounce();
        }

        private void SendClientDeviceListAnnounce()
        {
            MemoryStream clientDeviceListAnnounce = new MemoryStream();
            WriteSharedHeader(clientDeviceListAnnounce, (ushort)PacketType.PAKID_CORE_DEVICELIST_ANNOUNCE);
            // A device count of 0 is written, so no device entries follow.
            LittleEndian.WriteUInt32(0, clientDeviceListAnnounce);

            SendVirtualChannelPDU(clientDeviceListAnnounce);
        }

        /// <summary>
        /// Capability Header
        /// </summary>
        private class Capability
        {
            /// <summary>
            /// Header shared by every set: type and length as 16-bit values, version as 32-bit.
            /// </summary>
            protected ushort capabilityType;
            protected ushort capabilityLength;
            protected UInt32 version;

            protected Capability(ushort capabilityType)
            {
                this.capabilityType = capabilityType;
            }

            /// <summary>
            /// The caller has already consumed the type, so it is passed in and only length and
            /// version are read here.
            /// </summary>
            public static Capability FromStream(ushort capabilityType, MemoryStream ms)
            {
                Capability cap = new Capability(capabilityType);
                cap.capabilityLength = LittleEndian.ReadUInt16(ms);
                cap.version = LittleEndian.ReadUInt32(ms);

                return cap;
            }

            /// <summary>
            /// Writes the 8-byte header in read order: type, length, version.
            /// </summary>
            public virtual void Serialize(MemoryStream ms)
            {
                LittleEndian.WriteUInt16(capabilityType, ms);
                LittleEndian.WriteUInt16(capabilityLength, ms);
                LittleEndian.WriteUInt32(version, ms);
            }
        }

        //General Capability Set
        private class GeneralCapability : Capability
        {
            private UInt32 osType;
            private UInt32 osVersion;
            private ushort protocolMajorVersion;
            private ushort protocolMinorVersion;
            private UInt32 ioCode1;
            private UInt32 ioCode2;
            private UInt32 extendedPDU;
            private UInt32 extraFlags1;
            private UInt32 extraFlags2;
            private UInt32 specialTypeDeviceCap;

            private GeneralCapability(ushort capabilityType) : base(capabilityType) { }

            /// <summary>
            /// Reads the header, then the fixed general fields in wire order; every read advances
            /// ms.
            /// </summary>
            public static GeneralCapability FromStream(ushort capabilityType, MemoryStream ms)
            {
                GeneralCapability cap = new GeneralCapability(capabilityType);
                cap.capabilityLength = LittleEndian.ReadUInt16(ms);
                cap.version = LittleEndian.ReadUInt32(ms);
                cap.osType = LittleEndian.ReadUInt32(ms);
                cap.osVersion = LittleEndian.ReadUInt32(ms);
                cap.protocolMajorVersion = LittleEndian.ReadUInt16(ms);
                cap.protocolMinorVersion = LittleEndian.ReadUInt16(ms);
                cap.ioCode1 = LittleEndian.ReadUInt32(ms);
                cap.ioCode2 = LittleEndian.ReadUInt32(ms);
                cap.extendedPDU = LittleEndian.ReadUInt32(ms);
                cap.extraFlags1 = LittleEndian.ReadUInt32(ms);
                cap.extraFlags2 = LittleEndian.ReadUInt32(ms);

                // Only a version equal to 0x00000002 carries one more 32-bit field; otherwise
                // specialTypeDeviceCap stays 0.
                if (cap.version == 0x00000002) {
                    cap.specialTypeDeviceCap = LittleEndian.ReadUInt32(ms);
                }

                return cap;
            }

            public override void Serialize(MemoryStream ms)
            {
                base.Serialize(ms);
                LittleEndian.WriteUInt32(osType, ms);
                LittleEndian.WriteUInt32(osVersion, ms);
                LittleEndian.WriteUInt16(protocolMajorVersion, ms);
                LittleEndian.WriteUInt16(protocolMinorVersion, ms);
                LittleEndian.WriteUInt32(ioCode1, ms);
                LittleEndian.WriteUInt32(ioCode2, ms);
                // extendedPDU is overwritten with 0x00000002 on every call, replacing the value
                // read from the server.
                extendedPDU = 0x00000002;
                LittleEndian.WriteUInt32(extendedPDU, ms);
                LittleEndian.WriteUInt32(extraFlags1, ms);
                LittleEndian.WriteUInt32(extraFlags2, ms);

                // This field is always written as 0, whatever version the header carries.
                specialTypeDeviceCap = 0;
                LittleEndian.WriteUInt32(specialTypeDeviceCap, ms);
            }
        }
    }
}
