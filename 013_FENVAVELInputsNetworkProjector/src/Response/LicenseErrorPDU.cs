using System;
using System.Net.Sockets;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Server licensing PDU.
    /// Handles the License Error (Valid Client) message and the Server License Request.
    /// This LicenseErrorPDU is usually a server sending a licensing problem back.
    /// </summary>
    internal class LicenseErrorPDU : Response
    {
        ushort initiator;
        ushort channelId;
        bool serverLicensingEncryptionAbility;
        ServerLicenseRequest slr;
        ValidClientResponse vcr;

        public ushort Initiator() { return initiator; }

        public ushort ChannelId() { return channelId; }

        public bool ServerLicensingEncryptionAbility() { return serverLicensingEncryptionAbility; }

        public bool IsServerLicenseRequest() { return slr != null; }

        public bool IsValidClientResponse() { return vcr != null; }

        public static LicenseErrorPDU FromNetworkStream(NetworkStream ns, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            LicenseErrorPDU licPDU = new LicenseErrorPDU();
            try
            {
                Response.FromNetworkStream(licPDU, ns);
                ushort packetLen = licPDU.ResponseLength();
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
                licPDU.initiator = BigEndian.ReadUInt16(ns);
                licPDU.channelId = BigEndian.ReadUInt16(ns);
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
                if ((flags & (ushort)SecurityHeaderFlags.SEC_LICENSE_PKT) == 0)
                {
                    return null;
                }

                if ((flags & (ushort)SecurityHeaderFlags.SEC_LICENSE_ENCRYPT_SC) == (ushort)SecurityHeaderFlags.SEC_LICENSE_ENCRYPT_SC)
                {
                    licPDU.serverLicensingEncryptionAbility = true;
                }

                byte[] payload = new byte[length - 4];
                Utils.Read(payload, payload.Length, ns);
                MemoryStream ms = new MemoryStream(payload);

                ms.ReadByte(); // bMsgType
                ms.ReadByte(); // flags
                LittleEndian.ReadUInt16(ms);
                if (LittleEndian.ReadUInt32(ms) != 7)
                {
                    return null;
                }
                if (LittleEndian.ReadUInt32(ms) != 2)
                {
                    return null;
                }
                LittleEndian.ReadUInt16(ms);
                if (LittleEndian.ReadUInt16(ms) != 0)
                {
                    return null;
                }
            }
            catch (SystemException)
            {
                return null;
            }

            return licPDU;
        }

        public static LicenseErrorPDU FromResponse(Response r)
        {
            LicenseErrorPDU licPDU = new LicenseErrorPDU();
            try
            {
                MemoryStream ms = r.PduMemoryStream;

                if ((r.TsSecurityHeaderFlags & (ushort)SecurityHeaderFlags.SEC_LICENSE_PKT) == 0)
                {
                    return null;
                }

                if ((r.TsSecurityHeaderFlags & (ushort)SecurityHeaderFlags.SEC_LICENSE_ENCRYPT_SC) == (ushort)SecurityHeaderFlags.SEC_LICENSE_ENCRYPT_SC)
                {
                    licPDU.serverLicensingEncryptionAbility = true;
                }

                byte bMsgType = (byte)ms.ReadByte();
                ms.ReadByte(); // bVersion
                ushort wMsgSize = LittleEndian.ReadUInt16(ms);

                switch (bMsgType)
                {
                    case 0x01:
                        licPDU.CreateServerLicenseRequest(ms, wMsgSize);
                        break;
                    case 0xff:
                        licPDU.CreateValidClientResponse(ms, wMsgSize);
                        break;
                }
            }
            catch (SystemException)
            {
                return null;
            }

            return licPDU;
        }

        private void CreateServerLicenseRequest(MemoryStream ms, ushort msgSize)
        {
            msgSize -= 4; // 4 bytes already read from PDU
            byte[] sldu = new byte[(int)msgSize];
            if (ms.Read(sldu, 0, (int)msgSize) < msgSize)
            {
                return;
            }
            slr = ServerLicenseRequest.FromByteArray(sldu);
        }

        private void CreateValidClientResponse(MemoryStream ms, ushort msgSize)
        {
            msgSize -= 4; // 4 bytes already read from PDU
            byte[] vcrData = new byte[(int)msgSize];
            if (ms.Read(vcrData, 0, (int)msgSize) < msgSize)
            {
                return;
            }
            vcr = ValidClientResponse.FromByteArray(vcrData);
        }

        public byte[] CreateClientNewLicenseRequest()
        {
            // Client sends a "License Request" message after receiving the
            // "Server License Request" message.
            MemoryStream licenseRequest = new MemoryStream();

            LittleEndian.WriteUInt32(1, licenseRequest);
            licenseRequest.WriteByte(0);
            licenseRequest.WriteByte(0);
            LittleEndian.WriteUInt16(0, licenseRequest);

            licenseRequest.Write(ServerLicenseRequest.ClientRandom, 0, ServerLicenseRequest.ClientRandom.Length);

            ushort versionInfoPayloadPadding = (ushort)(72 % slr.EncryptedPreMasterSecret.Length);
            LittleEndian.WriteUInt16(2, licenseRequest);
            LittleEndian.WriteUInt16((ushort)(slr.EncryptedPreMasterSecret.Length + versionInfoPayloadPadding), licenseRequest);

            if (slr.EncryptedPreMasterSecret.Length != 0)
            {
                licenseRequest.Write(slr.EncryptedPreMasterSecret, 0, slr.EncryptedPreMasterSecret.Length);
            }

            byte[] versionInfoPadding = new byte[(int)versionInfoPayloadPadding];
            licenseRequest.Write(versionInfoPadding, 0, versionInfoPadding.Length);

            var ae = new System.Text.ASCIIEncoding();

            string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            LittleEndian.WriteUInt16(15, licenseRequest);
            LittleEndian.WriteUInt16((ushort)ae.GetByteCount(username), licenseRequest);
            licenseRequest.Write(ae.GetBytes(username), 0, ae.GetByteCount(username));

            string hostname = System.Net.Dns.GetHostName();
            LittleEndian.WriteUInt16(16, licenseRequest);
            LittleEndian.WriteUInt16((ushort)ae.GetByteCount(hostname), licenseRequest);
            licenseRequest.Write(ae.GetBytes(hostname), 0, ae.GetByteCount(hostname));

            int licenseRequestLength = licenseRequest.ToArray().Length;

            var preamble = new MemoryStream();
            preamble.WriteByte(0x13); // bMsgtype: New License request
            preamble.WriteByte(0x03); // wPreambleVersion
            // wMsgSize
            LittleEndian.WriteUInt16((ushort)(licenseRequestLength + 4), preamble);
            int preambleLength = preamble.ToArray().Length;
            byte[] finalPacket = new byte[preambleLength + licenseRequestLength];
            Array.Copy(preamble.ToArray(), 0, finalPacket, 0, preambleLength);
            Array.Copy(licenseRequest.ToArray(), 0, finalPacket, preambleLength, licenseRequestLength);

            return finalPacket;
        }
    }
}
