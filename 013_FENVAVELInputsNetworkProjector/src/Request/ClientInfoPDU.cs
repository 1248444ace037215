using System;
using System.IO;
using System.Text;
using System.Numerics;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    /// <summary>
    /// Sends the client info to the server.  Part of the initialization protocol after a Channel Join Request.
    /// </summary>
    public class ClientInfoPDU : Request
    {
        const ushort SEC_INFO_PKT = 0x0040;                     // Send client info (INFO_PKT) to server.
        const uint INFO_MOUSE = 0x00000001;                     // Supports mouse.
        const uint INFO_DISABLECTRLALTDEL = 0x00000002;         // Intercept Ctrl-Alt-Del.
        const uint INFO_AUTOLOGON = 0x00000008;                 // Auto logon with above provided user details.
        const uint INFO_UNICODE = 0x00000010;                   // Unicode strings supported in pdu
        const uint INFO_MAXIMIZESHELL = 0x00000020;             // Maximize shell.
        const uint INFO_LOGONNOTIFY = 0x00000040;               // Allow server to send logon notification message
        const uint INFO_ENABLEWINDOWSKEY = 0x00000100;          // Enable the Windows key.
        const uint INFO_LOGONERRORS = 0x00010000;               // Flag to request client informed of logon errors.

        /// <summary>
        /// Address family of the client address (IPv4).
        /// </summary>
        private const ushort AF_INET = 2;

        byte x224LengthIndicator = 0x02;                        // Length indicator. Since there are no additional variable header fields, length is 0x02.
        byte x224Type = 0xF0;                                   // DT PDU type (1111 XXXX where XXXX = 0000 for normal transfer).
        byte x224EOT = 0x80;                                    // Normal transfer, EOT = 1
        byte sendDataRequest = 0x64;                            // MCS_SEND_DATA_REQUEST (110010XX where XX = UserData present (11) or not (00))
        byte sendDataRequestParms = 0x70;                       // sendDataRequest parameters even number of bytes (01110000).  these are the sendDataRequestParms from msdn.
        /// <summary>
        /// 0x0808 marks the packet as encrypted and signed; adding SEC_INFO_PKT gives 0x0848.
        /// </summary>
        ushort securityHeaderFlags = SEC_INFO_PKT | 0x0808;     // Security header containing SEC_INFO_PKT for the client info PDU
        ushort securityHeaderFlagsHi = 0;                       // High word of the security header flags.
        ushort initiator;                                       // 16 BIT - MSC created initiator value.
        ushort channelId;                                       // 16 BIT - Request initiate channel with given Id
        ushort userDataValueLength;                             // 16 BIT - Length of userData payload.

        byte[] dataSignature;                                   // 8 BYTE - MAC message authentication code produced using the messageAuthenticationCode algorithm.
        System.IO.MemoryStream infoPacket;                      // info payload user details, etc.
        byte[] encryptedInfoPacket;                             // info payload user details that are encrypted before being sent.

        /// <summary>
        /// Get the local IP Address.
        /// </summary>
        /// <returns></returns>
        public static string LocalIPAddress()
        {
            // Stays empty when the host has no IPv4 address.
            String localIP = "";
            System.Net.IPHostEntry host;
            host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            // When several IPv4 addresses exist, the last one in the list is kept.
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                }
            }
            return localIP;
        }

        /// <summary>
        /// Create a client info PDU with the given details.
        /// 
        /// Invokes encryption for the packet before sending.  MAC data signature is added by encrypting with RC4.
        /// 
        /// RC4 is specified in the server response network identification.
        /// </summary>
        /// <param name="version">RDP Version number the server responded with (12 - XP, 13 - Calrevel).</param>
        /// <param name="rc4">RC4 Encryption - used with serverRandom and encryptionMethod values from server response.</param>
        /// <param name="macKey128">Signature key given to client by server response.</param>
        /// <param name="clientEncryptKey128">Encryption keys for client pdu given by server response.</param>
        /// <param name="clientEncryptCheckSumUseCount">CheckSum count.</param>
        /// <param name="initiator">Initiator value for channel.</param>
        /// <param name="channelId">Channel ID to send message to.</param>
        /// <param name="domainName">Domain of user.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">User password.</param>
        /// <param name="workingDir">RDP plus dark launch path.  NULL for normal startup.</param>
        /// <param name="alternateShell">RDP plus path to startup executable - use cmd.exe or explorer.exe or other execuable. </param>
        /// <returns></returns>
        public static ClientInfoPDU Create(uint version, RC4 rc4, Byte[] macKey128, Byte[] clientEncryptKey128,
            int clientEncryptCheckSumUseCount, UInt16 initiator, UInt16 channelId, string domainName, string userName, string password, string workingDir, string alternateShell)
        {
            // UTF-16 little-endian, so each character takes two bytes.
            UnicodeEncoding unicode = new UnicodeEncoding();

            // Ensure username, password and domain lengths are all good before creating message.
            if (unicode.GetByteCount(domainName + "\0") > 52) return null;
            // Each limit counts the terminating null, so a user name can hold at most 21
            // characters (22 times 2 is 44 bytes). The method returns null rather than truncating.
            if (unicode.GetByteCount(userName + "\0") > 44) return null;
            if (unicode.GetByteCount(password + "\0") > 32) return null;

            // Create the client info pdu
            ClientInfoPDU clientInfoPDU = new ClientInfoPDU();

            // Set key details.
            clientInfoPDU.initiator = initiator;
            clientInfoPDU.channelId = channelId;

            // Create the client info packet
            clientInfoPDU.infoPacket = new System.IO.MemoryStream();

            LittleEndian.WriteUInt32(0, clientInfoPDU.infoPacket); // Code page
            LittleEndian.WriteUInt32(
                INFO_MOUSE
                | INFO_UNICODE
                | INFO_LOGONNOTIFY
                | INFO_DISABLECTRLALTDEL
                | INFO_AUTOLOGON
                | INFO_MAXIMIZESHELL
                | INFO_LOGONERRORS
                | INFO_ENABLEWINDOWSKEY
                , clientInfoPDU.infoPacket); // INFO flags in unicode
            // The cb length fields leave out the terminating null, yet the null is still written
            // after each string below. For example, the user name "ab" writes 4 here and 6 bytes
            // further on.
            LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(domainName)), clientInfoPDU.infoPacket); // CbDomain 
            LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(userName)), clientInfoPDU.infoPacket); // CbUserName
            LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(password)), clientInfoPDU.infoPacket); // CbPassword
            // alternateShell and workingDir have no length check, and passing null makes the count
            // zero. The null still gains a terminator when "\0" is appended below.
            LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(alternateShell ?? "")), clientInfoPDU.infoPacket); // cbAlternateShell
            LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(workingDir ?? "")), clientInfoPDU.infoPacket); // CbWorkingDir
            
            // Have to includes the unicode '\0' character on strings.
            domainName += "\0";
            // This must run after the length fields are written, or each count would include the
            // null.
            userName += "\0";
            password += "\0";
            alternateShell += "\0";
            workingDir += "\0";

            // Write strings to infoPacket
            clientInfoPDU.infoPacket.Write(unicode.GetBytes(domainName), 0, unicode.GetByteCount(domainName)); // Domain name (2 * 26)    
            clientInfoPDU.infoPacket.Write(unicode.GetBytes(userName), 0, unicode.GetByteCount(userName)); // User Name (2 * 22) 
            clientInfoPDU.infoPacket.Write(unicode.GetBytes(password), 0, unicode.GetByteCount(password)); // password (2 * 16) 
            clientInfoPDU.infoPacket.Write(unicode.GetBytes(alternateShell), 0, unicode.GetByteCount(alternateShell)); // Shell path 
            clientInfoPDU.infoPacket.Write(unicode.GetBytes(workingDir), 0, unicode.GetByteCount(workingDir)); // working dir path (eg for RDP+ & NetClientAgent)

            // Xp Client does not send extra client info while Calrevel client does.
            if (version >= RDPProtocol.RDPCalrevelClientVersion)
            {
                // Extra info.

                LittleEndian.WriteUInt16(AF_INET, clientInfoPDU.infoPacket); // address family
                // The address length does include its null, unlike the cb fields above.
                string localip = LocalIPAddress() + "\0";
                LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(localip)), clientInfoPDU.infoPacket);
                clientInfoPDU.infoPacket.Write(unicode.GetBytes(localip), 0, unicode.GetByteCount(localip));
                // Hard coded path for default windows dll
                string dll = "C:\\Windows\\System32\\mstscax.dll" + "\0";
                LittleEndian.WriteUInt16((ushort)(unicode.GetByteCount(dll)), clientInfoPDU.infoPacket);
                clientInfoPDU.infoPacket.Write(unicode.GetBytes(dll), 0, unicode.GetByteCount(dll));

                // TimeZone Information
                LittleEndian.WriteUInt32(0, clientInfoPDU.infoPacket);
                string standardName = "GMT Standard Time";
                // Pads to 32 characters, which is 64 bytes, the fixed size of the name field.
                standardName = standardName.PadRight(32, '\0');
                clientInfoPDU.infoPacket.Write(unicode.GetBytes(standardName), 0, unicode.GetByteCount(standardName));
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket); // pad
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket); //Standard  Start Date
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt32(0, clientInfoPDU.infoPacket); // StandardBias
                string daylightName = "GMT Daylight Time";
                daylightName = daylightName.PadRight(32, '\0');
                clientInfoPDU.infoPacket.Write(unicode.GetBytes(daylightName), 0, unicode.GetByteCount(daylightName));
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket); // pad
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket); //Daylight  Start Date
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket);
                // 0xffffffc4 is -60 as a signed 32-bit value.
                LittleEndian.WriteUInt32(0xffffffc4, clientInfoPDU.infoPacket); // DaylightBias
                LittleEndian.WriteUInt32(0, clientInfoPDU.infoPacket); // clientDegradationTimeoutTimestamp
                LittleEndian.WriteUInt32(7, clientInfoPDU.infoPacket); // clientDegradationTimeoutFlags
                LittleEndian.WriteUInt16(0, clientInfoPDU.infoPacket); // clientSessionId
            }

            // The client info PDU must be encrypted with the matched RC4 given from server response.
            clientInfoPDU.encryptedInfoPacket = clientInfoPDU.infoPacket.GetBuffer();
            // GetBuffer returns the whole internal buffer, which can be larger than the data, so
            // it is trimmed to the written length before signing.
            System.Array.Resize(ref clientInfoPDU.encryptedInfoPacket, (int)clientInfoPDU.infoPacket.Length);

            // Get authentication signature of the packet and encrypt it ready to send.
            byte[] dataLength = BitConverter.GetBytes(clientInfoPDU.encryptedInfoPacket.Length);
            byte[] updateCount = BitConverter.GetBytes(clientEncryptCheckSumUseCount);
            // The MAC is computed over the plaintext and must come before encryption. The server
            // checks it against the same use count, so the caller must pass the current value.
            clientInfoPDU.dataSignature = NonFIPSHelpers.SaltedMAC(macKey128, dataLength, clientInfoPDU.encryptedInfoPacket, updateCount);
            clientInfoPDU.encryptedInfoPacket = rc4.Encrypt(clientEncryptKey128, clientInfoPDU.encryptedInfoPacket);
            // 4 is the two security flag words; the signature and the ciphertext follow them.
            clientInfoPDU.userDataValueLength = (ushort)(4 + clientInfoPDU.dataSignature.Length + clientInfoPDU.encryptedInfoPacket.Length);
            
            // Return the encrypted PDU ready to send to the server.
            return clientInfoPDU;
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
            // The top bit marks a two-byte PER length, so the payload must stay below 0x8000
            // bytes.
            BigEndian.WriteUInt16((ushort)(userDataValueLength | 0x8000), ms); // 16 BIT - the length of the userData payload.  BigEndian/2 bytes
            LittleEndian.WriteUInt16(securityHeaderFlags, ms); // 16 BIT - security headers flags
            LittleEndian.WriteUInt16(securityHeaderFlagsHi, ms); // 16 BIT - flags hi
            ms.Write(dataSignature, 0, dataSignature.Length); // 8 BYTE - dataSignature value corresponding to the packet.
            ms.Write(encryptedInfoPacket, 0, encryptedInfoPacket.Length); // encrypted info packet payload
        }
    }
}
