/*
 * Builds the client's MCS Connect-Initial request, with GCC conference data and three RDP client
 * data blocks (core, security, network), as one fixed-size byte array. Create fills the
 * per-connection values and computes every nested length from the field arrays. It then sets the
 * high bit on the two PER lengths, and it does this last so the earlier sums use the raw values.
 * RequestLength sizes the buffer from those lengths, and Serialize writes the fields in order. The
 * BER/PER lengths are written big-endian and the RDP data blocks little-endian. An instance is
 * only consistent after Create, because the bare constructor leaves every computed length at zero.
 */
using System;
using System.IO;
using System.Text;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    //
    // PART 1: x224 data (3 bytes)
    //
    public class ConnectInitialPDU : Request
    {
        #region x224 data
        /// <summary>
        /// These three bytes are the X.224 data header that RequestLength counts as its leading 3
        /// bytes.
        /// </summary>
        byte x224LengthIndicator          = 0x02;
        byte x224Type                     = 0xF0;
        byte x224EOT                      = 0x80;
        #endregion
        #region connectInitial
        /// <summary>
        /// BER tag bytes for Connect-Initial. The 0x82 that follows is the BER long form and means
        /// the length takes the next two bytes.
        /// </summary>
        byte[] connectInitial             = new byte[] {0x7f, 0x65};
        byte connectInitialLengthIndicator       = 0x82;
        /// <summary>
        /// Counts every byte after its own two-byte field up to the end of the client data blocks.
        /// With the shown arrays Create sets it to 368.
        /// </summary>
        ushort connectInitialLength;
        /// <summary>
        /// Each selector and the upward flag is a complete BER TLV (tag, length, value). Changing a
        /// value's width means changing its middle length byte as well.
        /// </summary>
        byte[] connectInitialCallingDomainSelector = new byte[] { 0x04, 0x01, 0x01 };
        byte[] connectInitialCalledDomainSelector = new byte[] { 0x04, 0x01, 0x01 };
        byte[] connectInitialUpwardFlag = new byte[] { 0x01, 0x01, 0xFF };
        // 6000d4 d3 d1 npriorities minthroughput maxhight maxmcspdusize proto
        byte connectInitialTargetParametersSeq   = 0x30;
        /// <summary>
        /// Not fixed: Create sets it to the summed length of the eight target arrays below, which
        /// is 3*7 + 4 = 25 with the values shown.
        /// </summary>
        byte connectInitialTargetParametersLength;
        /// <summary>
        /// Each domain parameter is a BER INTEGER TLV: tag 0x02, a value length, then the value
        /// bytes. Create re-sums the array lengths, so a longer value updates the sequence length
        /// automatically.
        /// </summary>
        byte[] targetDomainParametersMaxChannelIds = new byte[] { 0x02, 0x01, 0x22 };
        byte[] targetDomainParametersMaxUserIds    = new byte[] { 0x02, 0x01, 0x02 };
        byte[] targetDomainParametersMaxTokenIds   = new byte[] { 0x02, 0x01, 0x00 };
        byte[] targetDomainParametersNumPriorities = new byte[] { 0x02, 0x01, 0x01 };
        byte[] targetDomainParametersMinThroughput = new byte[] { 0x02, 0x01, 0x00 };
        byte[] targetDomainParametersMaxHeight     = new byte[] { 0x02, 0x01, 0x01 };
        /// <summary>
        /// The value is two bytes wide, so the length byte is 0x02 and this entry counts 4 bytes
        /// toward the sequence length.
        /// </summary>
        byte[] targetDomainParametersMaxMCSPDUsize = new byte[] { 0x02, 0x02, 0xFF, 0xFF };
        byte[] targetDomainParametersProtocolVersion = new byte[] { 0x02, 0x01, 0x02 };
        // 6000d4 d3 d1 npriorities minthroughput maxhight maxmcspdusize proto
        byte connectInitialMinParametersSeq      = 0x30;
        /// <summary>
        /// Create sets this to 25 (seven 3-byte entries plus one 4-byte entry).
        /// </summary>
        byte connectInitialMinParametersLength;
        byte[] minDomainParametersMaxChannelIds = new byte[] { 0x02, 0x01, 0x01 };
        byte[] minDomainParametersMaxUserIds       = new byte[] { 0x02, 0x01, 0x01 };
        byte[] minDomainParametersMaxTokenIds      = new byte[] { 0x02, 0x01, 0x01 };
        byte[] minDomainParametersNumPriorities    = new byte[] { 0x02, 0x01, 0x01 };
        byte[] minDomainParametersMinThroughput    = new byte[] { 0x02, 0x01, 0x00 };
        byte[] minDomainParametersMaxHeight        = new byte[] { 0x02, 0x01, 0x01 };
        byte[] minDomainParametersMaxMCSPDUsize    = new byte[] { 0x02, 0x02, 0x04, 0x20 };
        byte[] minDomainParametersProtocolVersion  = new byte[] { 0x02, 0x01, 0x02 };
        // 6000 d4 d3 d1 npriorities minthroughput maxhight maxmcspdusize proto
        byte connectInitialMaxParametersSeq      = 0x30;
        /// <summary>
        /// Create sets this to 28: four 4-byte entries and four 3-byte entries. Like the other two
        /// it is a single byte, so each sequence must stay under 256 bytes.
        /// </summary>
        byte connectInitialMaxParametersLength;
        byte[] maxDomainParametersMaxChannelIds     = new byte[] { 0x02, 0x02, 0xff, 0xff };
        byte[] maxDomainParametersMaxUserIds        = new byte[] { 0x02, 0x02, 0xfc, 0x17 };
        byte[] maxDomainParametersMaxTokenIds       = new byte[] { 0x02, 0x02, 0xff, 0xff };
        byte[] maxDomainParametersNumPriorities     = new byte[] { 0x02, 0x01, 0x01 };
        byte[] maxDomainParametersMinThroughput     = new byte[] { 0x02, 0x01, 0x00 };
        byte[] maxDomainParametersMaxHeight         = new byte[] { 0x02, 0x01, 0x01 };
        byte[] maxDomainParametersMaxMCSPDUsize     = new byte[] { 0x02, 0x02, 0xff, 0xff };
        byte[] maxDomainParametersProtocolVersion   = new byte[] { 0x02, 0x01, 0x02 };
        /// <summary>
        /// OCTET STRING tag with a two-byte long-form length. The length itself is
        /// connectInitialUserDataLength, written big-endian right after.
        /// </summary>
        byte[] connectInitialUserData               = new byte[]{ 0x04, 0x82 };
        /// <summary>
        /// 2 (choice and object-length bytes) + 5 (OID) + 2 (connectDataLength field) + 262 = 271
        /// with the shown data.
        /// </summary>
        ushort connectInitialUserDataLength;
        #region gccConfRequest
        /// <summary>
        /// Left at zero, and written as the first GCC byte.
        /// </summary>
        byte connectDataChoice;
        /// <summary>
        /// Create overwrites this with connectDataOID.Length, which is 5.
        /// </summary>
        byte connectDataObjectLength             = 0x0;
        // Rdp 7 Connection Establishment MS-RDPBCGR 2.2.24 Client Core Data
        ushort connectDataLength                 = 0x0;
        /// <summary>
        /// Written raw after its one-byte length, with no BER tag of its own.
        /// </summary>
        byte[] connectDataOID                    = new byte[] { 0, 20, 124, 0, 1 };
        /// <summary>
        /// Written byte for byte as it stands. Its 12 bytes are counted into connectDataLength, so
        /// adding bytes here is picked up by Create.
        /// </summary>
        byte[] gccConfCreateRequest = new byte[] { 
            0, 8, 0, 16, 0, 1, 192, 0, 68, 117, /* "Duca" */
            99, 97                              /* "ca" */
        };
        /// <summary>
        /// Userdata Value length
        /// </summary>
        ushort userDataValueLength;
        #region microsoft tswg
        /// <summary>
        /// Equals CS_CORE. The 0xD8 (216) length must match exactly what Serialize writes for this
        /// block: 132 bytes of fixed fields, 32 for the client name, 64 for the IME name and 64 for
        /// the product id text.
        /// </summary>
        ushort clientCoreDataHeaderType          = 0xC001;
        ushort clientCoreDataHeaderLength        = 0xD8;
        uint clientCoreDataVersion               = 0x080004;
        ushort clientCoreDesktopWidth;
        ushort clientCoreDesktopHeight;
        /// <summary>
        /// Same value as RNS_UD_COLOR_8BPP.
        /// </summary>
        ushort clientCoreColorDepth              = 0XCA01;
        ushort clientCoreSASSequence             = 0XAA03;
        uint clientCoreKeyboardLayout;
        uint clientCoreClientBuild               = 0x0ECE;
        /// <summary>
        /// Set by Create to exactly 16 UTF-16 characters, so it always serializes to 32 bytes.
        /// </summary>
        string clientCoreClientName;
        uint clientCoreKeyboardType              = 4;
        uint clientCoreKeyboardSubType;
        uint clientCoreKeyboardFunctionKey       = 0xC;
        /// <summary>
        /// 32 null characters, which become 64 zero bytes in UTF-16.
        /// </summary>
        string clientCoreIMEFileName;
        ushort clientCorePostBeta2ColorDepth     = 0XCA01;
        ushort clientCoreClientProductId         = 1;
        uint clientCoreSerialNumber;
        ushort clientCoreHighColorDepth          = HIGH_COLOR_24BPP;
        ushort clientCoreSupportedColorDepths    = 9;
        ushort clientCoreEarlyCapabilityFlags    = 0x0001;
        /// <summary>
        /// A Guid in "N" format is 32 hex digits, which gives 64 bytes in UTF-16. The 216-byte core
        /// length depends on that fixed width.
        /// </summary>
        string clientCoreClientDigProductId;
        byte clientCoreConnectionType;
        byte clientCorePad1Octet;
        uint clientCoreServerSelectedProtocol;
        /// <summary>
        /// 12 = type 2 + length 2 + two 4-byte method fields.
        /// </summary>
        ushort clientSecurityDataHeaderType      = 0xC002;
        ushort clientSecurityDataHeaderLength    = 0X0C;
        /// <summary>
        /// 11 = BIT40_ENCRYPTION_FLAG | BIT128_ENCRYPTION_FLAG | BIT56_ENCRYPTION_FLAG (1 + 2 + 8).
        /// </summary>
        uint clientSecurityEncryptionMethods     = 11; // {0x0b,0x0    ,0 ,0};
        uint clientSecurityExtEncryptionMethods;
        ushort clientNetworkDataHeaderType       = 0xC003;
        /// <summary>
        /// 20 = type 2 + length 2 + channel count 4 + one 8-byte name + 4 option bytes. This
        /// matches the single channel that Serialize writes.
        /// </summary>
        ushort clientNetworkDataHeaderLength     = 0X14;  // {20,0};
        uint clientNetworkChannelCount           = 1;
        /// <summary>
        /// Channel names take a fixed 8 bytes, so shorter names are null-padded to eight ASCII
        /// characters.
        /// </summary>
        string clientNetworkChannel1Name         = "rdpdr\0\0\0";
        /// <summary>
        /// 0x80000000 | 0x40000000 = 0xC0000000, written little-endian as 00 00 00 C0.
        /// </summary>
        uint clientNetworkChannel1Options        = CHANNEL_OPTION_INITIALIZED|CHANNEL_OPTION_ENCRYPT_RDP;
        string clientNetworkChannel2Name         = "rdpsnd\0\0";
        uint clientNetworkChannel2Options        = CHANNEL_OPTION_INITIALIZED|CHANNEL_OPTION_ENCRYPT_RDP;
        string clientNetworkChannel3Name         = "snddbg\0\0";
        uint clientNetworkChannel3Options        = CHANNEL_OPTION_INITIALIZED|CHANNEL_OPTION_ENCRYPT_RDP;
        #region Constants
        const ushort CS_CORE                     = 0xC001;
        const ushort CS_SECURITY                 = 0xC002;
        const ushort CS_NET                      = 0xC003;
        const ushort RNS_UD_COLOR_8BPP           = 0XCA01;
        const ushort RNS_UD_SAS_DEL              = 0XAA03;
        const ushort HIGH_COLOR_24BPP            = 24;
        const ushort RNS_UD_24BPP_SUPPORT        = 0x0001;
        const ushort RNS_UD_16BPP_SUPPORT        = 0x0002;
        const ushort RNS_UD_15BPP_SUPPORT        = 0x0004;
        const ushort RNS_UD_32BPP_SUPPORT        = 0x0008;
        const ushort RNS_UD_CS_SUPPORT_ERRINFO_PDU = 0x0001;
        const uint BIT40_ENCRYPTION_FLAG         = 0x00000001;
        const uint BIT128_ENCRYPTION_FLAG        = 0x00000002;
        const uint BIT56_ENCRYPTION_FLAG         = 0x00000008;
        const uint CHANNEL_OPTION_INITIALIZED    = 0x80000000;
        const uint CHANNEL_OPTION_ENCRYPT_RDP    = 0x40000000;
        #endregion
        /// <summary>
        /// UnicodeEncoding defaults to little-endian UTF-16, and GetBytes emits no byte-order mark,
        /// so each character is exactly 2 bytes.
        /// </summary>
        System.Text.UnicodeEncoding unicodeEncoding = new System.Text.UnicodeEncoding();
        System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
        #endregion microsoft_tswg
        #endregion gccConfRequest
        #endregion connectInitial

        ///
        /// Main function that creates the user side packet during connection
        ///
        public static ConnectInitialPDU Create(ushort clientCoreDesktopHeight, ushort clientCoreDesktopWidth, uint clientCoreKeyboardLayout, uint clientCoreServerSelectedProtocol)
        {
            UnicodeEncoding ue = new UnicodeEncoding();
            ConnectInitialPDU cr = new ConnectInitialPDU();
            cr.clientCoreDesktopHeight        = clientCoreDesktopHeight;
            cr.clientCoreDesktopWidth         = clientCoreDesktopWidth;
            cr.clientCoreKeyboardLayout       = clientCoreKeyboardLayout;
            cr.clientCoreServerSelectedProtocol= clientCoreServerSelectedProtocol;
            // PadRight only adds characters, so the name is cut to 15 characters and its
            // terminator to keep CS_CORE at its declared 216 bytes.
            cr.clientCoreClientName           = System.Environment.MachineName.PadRight(16, '\0').Substring(0, 15) + "\0";
            cr.clientCoreIMEFileName          = new String('\0' ,32);
            // Fresh for each Create call. The format only fixes the width (32 hex digits), not the
            // content.
            cr.clientCoreClientDigProductId   = Guid.NewGuid().ToString("N");
            // Must equal the bytes the three blocks write in Serialize. If any block size changes,
            // its header length field has to change with it.
            cr.userDataValueLength            = (ushort)(cr.clientNetworkDataHeaderLength + cr.clientSecurityDataHeaderLength + cr.clientCoreDataHeaderLength);
            cr.connectDataObjectLength = (byte)cr.connectDataOID.Length;
            // The 2 counts the userDataValueLength field that Serialize writes between the GCC
            // bytes and the blocks.
            cr.connectDataLength = (ushort)(cr.gccConfCreateRequest.Length + 2 + cr.userDataValueLength);
            // 4+4+4+3+3+3+4+3 = 28. The cast to byte keeps only the low 8 bits, so the sum must
            // stay below 256.
            cr.connectInitialMaxParametersLength = (byte)(cr.maxDomainParametersMaxChannelIds.Length + cr.maxDomainParametersMaxUserIds.Length +
            cr.maxDomainParametersMaxTokenIds.Length + cr.maxDomainParametersNumPriorities.Length +
                cr.maxDomainParametersMinThroughput.Length + cr.maxDomainParametersMaxHeight.Length +
                cr.maxDomainParametersMaxMCSPDUsize.Length + cr.maxDomainParametersProtocolVersion.Length);
            cr.connectInitialMinParametersLength = (byte)(cr.minDomainParametersMaxChannelIds.Length + cr.minDomainParametersMaxUserIds.Length +
            cr.minDomainParametersMaxTokenIds.Length + cr.minDomainParametersNumPriorities.Length +
                cr.minDomainParametersMinThroughput.Length + cr.minDomainParametersMaxHeight.Length +
                cr.minDomainParametersMaxMCSPDUsize.Length + cr.minDomainParametersProtocolVersion.Length);
            cr.connectInitialTargetParametersLength = (byte)(cr.targetDomainParametersMaxChannelIds.Length + cr.targetDomainParametersMaxUserIds.Length +
            cr.targetDomainParametersMaxTokenIds.Length + cr.targetDomainParametersNumPriorities.Length +
                cr.targetDomainParametersMinThroughput.Length + cr.targetDomainParametersMaxHeight.Length +
                cr.targetDomainParametersMaxMCSPDUsize.Length + cr.targetDomainParametersProtocolVersion.Length);
            // The first 2 is the choice and object-length bytes, and the second 2 is the
            // connectDataLength field itself.
            cr.connectInitialUserDataLength = (ushort)(2 + cr.connectDataObjectLength + 2 + cr.connectDataLength);
            // Each 1 + 1 pair is a sequence's 0x30 tag and its length byte, and the final 2 is the
            // user-data length field. With the shown arrays this gives 9 + 27 + 27 + 30 + 2 + 271
            // + 2 = 368.
            cr.connectInitialLength = (ushort)(cr.connectInitialCallingDomainSelector.Length + cr.connectInitialCalledDomainSelector.Length + 
                cr.connectInitialUpwardFlag.Length + 1 + 1 + cr.connectInitialTargetParametersLength + 1 + 1 + cr.connectInitialMinParametersLength + 1 + 1 + 
                cr.connectInitialMaxParametersLength + cr.connectInitialUserData.Length + cr.connectInitialUserDataLength + 2);
            // This adjusts the user data value length by letting the first bit become one
            cr.userDataValueLength |= 0x8000 ;
            // Adjust the connect data length by letting the first bit also become one
            cr.connectDataLength   |= 0x8000 ;
            return cr;
        }


        ///
        /// Returns the total length of the message including all record headers.
        ///
        public override ushort RequestLength()
        {
            // 3 X.224 bytes + 2 tag bytes + the 0x82 byte + 2 length bytes + 368 = 376, plus
            // whatever the base header counts.
            return (ushort)(/* headers */ 3 + this.connectInitial.Length + /* length */ 1 + 2 + this.connectInitialLength + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            // A MemoryStream over a fixed array cannot grow, so a write past RequestLength throws
            // NotSupportedException instead of extending the packet.
            byte[] b = new byte[this.RequestLength()];
            MemoryStream ms = new MemoryStream(b);
            this.Serialize(ms);
            return b;
        }

        public override void Serialize(MemoryStream ms)
        {
            // The base header comes first, and its size is what base.RequestLength adds to the
            // total.
            base.Serialize(ms);
            // X224 Header
            ms.WriteByte(this.x224LengthIndicator);           // X224 LENGTH_INDICATOR
            ms.WriteByte(this.x224Type);                      // X224 TYPE:  PDUTYPE_DATA
            ms.WriteByte(this.x224EOT);                       // X224 EOT
            ms.Write(this.connectInitial, 0, this.connectInitial.Length);             // ConnectInitial    7f 65 <length>
            ms.WriteByte(this.connectInitialLengthIndicator); // 82
            // BER lengths are big-endian: 368 is written as 01 70.
            BigEndian.WriteUInt16(this.connectInitialLength, ms);
            ms.Write(this.connectInitialCallingDomainSelector, 0, this.connectInitialCallingDomainSelector.Length);
            ms.Write(this.connectInitialCalledDomainSelector, 0, this.connectInitialCalledDomainSelector.Length);
            ms.Write(this.connectInitialUpwardFlag, 0, this.connectInitialUpwardFlag.Length);
            ms.WriteByte(this.connectInitialTargetParametersSeq);
            ms.WriteByte(this.connectInitialTargetParametersLength);
            // 6000d4 d3 d1 npriorities minthroughput maxhight maxmcspdusize proto
            ms.Write(this.targetDomainParametersMaxChannelIds,    0, this.targetDomainParametersMaxChannelIds.Length);
            ms.Write(this.targetDomainParametersMaxUserIds,       0, this.targetDomainParametersMaxUserIds.Length);
            ms.Write(this.targetDomainParametersMaxTokenIds,      0, this.targetDomainParametersMaxTokenIds.Length);
            ms.Write(this.targetDomainParametersNumPriorities,    0, this.targetDomainParametersNumPriorities.Length);
            ms.Write(this.targetDomainParametersMinThroughput,    0, this.targetDomainParametersMinThroughput.Length);
            ms.Write(this.targetDomainParametersMaxHeight,        0, this.targetDomainParametersMaxHeight.Length);
            ms.Write(this.targetDomainParametersMaxMCSPDUsize,    0, this.targetDomainParametersMaxMCSPDUsize.Length);
            ms.Write(this.targetDomainParametersProtocolVersion,  0, this.targetDomainParametersProtocolVersion.Length);
            // 6000d4 d3 d1 npriorities minthroughput maxhight maxmcspdusize proto
            ms.WriteByte(this.connectInitialMinParametersSeq);
            ms.WriteByte(this.connectInitialMinParametersLength);
            ms.Write(this.minDomainParametersMaxChannelIds,    0, this.minDomainParametersMaxChannelIds.Length);
            ms.Write(this.minDomainParametersMaxUserIds,       0, this.minDomainParametersMaxUserIds.Length);
            ms.Write(this.minDomainParametersMaxTokenIds,      0, this.minDomainParametersMaxTokenIds.Length);
            ms.Write(this.minDomainParametersNumPriorities,    0, this.minDomainParametersNumPriorities.Length);
            ms.Write(this.minDomainParametersMinThroughput,    0, this.minDomainParametersMinThroughput.Length);
            ms.Write(this.minDomainParametersMaxHeight,        0, this.minDomainParametersMaxHeight.Length);
            ms.Write(this.minDomainParametersMaxMCSPDUsize,    0, this.minDomainParametersMaxMCSPDUsize.Length);
            ms.Write(this.minDomainParametersProtocolVersion,  0, this.minDomainParametersProtocolVersion.Length);
            // 6000 d4 d3 d1 npriorities minthroughput maxhight maxmcspdusize proto
            ms.WriteByte(this.connectInitialMaxParametersSeq);
            ms.WriteByte(this.connectInitialMaxParametersLength);
            ms.Write(this.maxDomainParametersMaxChannelIds,    0, this.maxDomainParametersMaxChannelIds.Length);
            ms.Write(this.maxDomainParametersMaxUserIds,       0, this.maxDomainParametersMaxUserIds.Length);
            ms.Write(this.maxDomainParametersMaxTokenIds,      0, this.maxDomainParametersMaxTokenIds.Length);
            ms.Write(this.maxDomainParametersNumPriorities,    0, this.maxDomainParametersNumPriorities.Length);
            ms.Write(this.maxDomainParametersMinThroughput,    0, this.maxDomainParametersMinThroughput.Length);
            ms.Write(this.maxDomainParametersMaxHeight,        0, this.maxDomainParametersMaxHeight.Length);
            ms.Write(this.maxDomainParametersMaxMCSPDUsize,    0, this.maxDomainParametersMaxMCSPDUsize.Length);
            ms.Write(this.maxDomainParametersProtocolVersion,  0, this.maxDomainParametersProtocolVersion.Length);
            // END
            ms.Write(this.connectInitialUserData,              0, this.connectInitialUserData.Length);
            // 271 is written big-endian as 01 0F.
            BigEndian.WriteUInt16(this.connectInitialUserDataLength, ms); //2

            #region gccConfCreateRequest

            // Connect Data choice
            ms.WriteByte(this.connectDataChoice);           // Octet 0 - connectDataChoice  - 0
            ms.WriteByte(this.connectDataObjectLength);     //  1      - connectDataObjectLength  
            ms.Write(this.connectDataOID, 0, this.connectDataOID.Length);  //  Object Identifier - connectDataOID 0.0.20.124.0.1 T.124 Generic Conference Control
            
            // This a ber encoded length, for details see ITU-T T125 and RDP spec 2.2.25.2
            // So 2a8 becomes 2 byte length
            BigEndian.WriteUInt16(this.connectDataLength, ms);      // -     Octet 3-4 length         ( 2 + rest ) This is basically the encoded number of bytes that we have in the field. If we have less than FF, we could use 80
            
            // T.124
            ms.Write(this.gccConfCreateRequest, 0, this.gccConfCreateRequest.Length); // Octet 5- 0 8 0 16 0 1 192 0 68 117 99 97; 
            
            #region UserDataValue - start of Connect Init UserData
            // Userdata value length
            BigEndian.WriteUInt16(this.userDataValueLength, ms);
            
            #region CS_CORE   
            // CS_CORE  (RDP 7 Connection Establishment MS-RDPBCGR 2.2.1.3.2 client core data (TS_UD_CS_CORE))
            LittleEndian.WriteUInt16(this.clientCoreDataHeaderType, ms);        // 01c0
            // From here the RDP client data switches to little-endian, so 0xD8 goes out as D8 00.
            LittleEndian.WriteUInt16(this.clientCoreDataHeaderLength, ms);      // d800
            LittleEndian.WriteUInt32(this.clientCoreDataVersion, ms);           // 00080004
            LittleEndian.WriteUInt16(this.clientCoreDesktopWidth, ms);          // width
            LittleEndian.WriteUInt16(this.clientCoreDesktopHeight, ms);          // height
            LittleEndian.WriteUInt16(this.clientCoreColorDepth, ms);            // 0xCA01 ("RNS_UD_COLOR_8BPP")
            LittleEndian.WriteUInt16(this.clientCoreSASSequence, ms);           // 0xAA03     SAS
            LittleEndian.WriteUInt32(this.clientCoreKeyboardLayout, ms);        // keyboard layout
            LittleEndian.WriteUInt32(this.clientCoreClientBuild, ms);          // 3790
            // 16 characters produce 32 bytes. GetBytes and GetByteCount are called on the same
            // string, so the count always matches.
            ms.Write(unicodeEncoding.GetBytes(this.clientCoreClientName), 0,
                    unicodeEncoding.GetByteCount(this.clientCoreClientName));
            LittleEndian.WriteUInt32(this.clientCoreKeyboardType, ms);         // 04000000
            LittleEndian.WriteUInt32(this.clientCoreKeyboardSubType , ms);      // 00
            LittleEndian.WriteUInt32(this.clientCoreKeyboardFunctionKey, ms);   // 0c000000 - 12 keys
            ms.Write(unicodeEncoding.GetBytes(this.clientCoreIMEFileName), 0,
                    unicodeEncoding.GetByteCount(this.clientCoreIMEFileName));
            LittleEndian.WriteUInt16(this.clientCorePostBeta2ColorDepth, ms); // TS_UD_CS_CORE_POST_BETA2_COLOR_DEPTH ca01
            LittleEndian.WriteUInt16(this.clientCoreClientProductId , ms);      // 0100
            LittleEndian.WriteUInt32(this.clientCoreSerialNumber , ms);         // 00000000
            LittleEndian.WriteUInt16(this.clientCoreHighColorDepth, ms );       // 1800
            LittleEndian.WriteUInt16(this.clientCoreSupportedColorDepths, ms ); // 0900 - RNS_UD_24BPP_SUPPORT | RNS_UD_32BPP_SUPPORT
            LittleEndian.WriteUInt16(this.clientCoreEarlyCapabilityFlags, ms ); // 0100
            // 32 hex digits produce 64 bytes. This is the last variable-width field covered by the
            // 216-byte core length.
            ms.Write(unicodeEncoding.GetBytes(this.clientCoreClientDigProductId), 0,
                    unicodeEncoding.GetByteCount(this.clientCoreClientDigProductId));
            ms.WriteByte(this.clientCoreConnectionType);                        // NONE
            ms.WriteByte(this.clientCorePad1Octet);                             // PAD
            LittleEndian.WriteUInt32(this.clientCoreServerSelectedProtocol, ms );
            #endregion CS_CORE
            #region CS_SECURITY
            // CS_SECURITY 
            LittleEndian.WriteUInt16(this.clientSecurityDataHeaderType, ms ); //02C0
            LittleEndian.WriteUInt16(this.clientSecurityDataHeaderLength, ms ); // 0c 00 
            LittleEndian.WriteUInt32(this.clientSecurityEncryptionMethods, ms );// 0b 00 00 00 - 40, 56 and 128 bit encryption
            LittleEndian.WriteUInt32(this.clientSecurityExtEncryptionMethods, ms );// 00000000
            #endregion CS_SECURITY
            #region CS_NET
            // CS_NET
            if (this.clientNetworkDataHeaderLength > 0)
            {
                // The block is written only when its header length is nonzero. Since Create adds
                // the same field into userDataValueLength, setting it to 0 drops the block and
                // keeps every computed length consistent.
                LittleEndian.WriteUInt16(this.clientNetworkDataHeaderType, ms );  // 03C0
                LittleEndian.WriteUInt16(this.clientNetworkDataHeaderLength, ms );  // 1400
                LittleEndian.WriteUInt32(this.clientNetworkChannelCount, ms);  // 01000000
                // Eight ASCII bytes, including the null padding.
                ms.Write(asciiEncoding.GetBytes(this.clientNetworkChannel1Name), 0 , asciiEncoding.GetByteCount(this.clientNetworkChannel1Name));
                LittleEndian.WriteUInt32(this.clientNetworkChannel1Options , ms );  // 000000c0 - options
            }
            #endregion CS_NET
            #endregion UserDataValue
            #endregion gccConfCreateRequest
        }

        /// <summary>
        /// Leaves all computed lengths and names unset. Create is the path that makes the instance
        /// serializable.
        /// </summary>
        public ConnectInitialPDU() { }
    }
}
