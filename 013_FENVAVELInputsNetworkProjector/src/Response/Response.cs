/*
 * Parses one server packet from a NetworkStream, layer by layer: TPKT header, X.224 data TPDU, MCS
 * domain PDU, security header, then the payload. An encrypted payload is decrypted and its
 * signature checked, and the payload ends up in a MemoryStream. FromNetworkStream2 calls these
 * readers in order, each leaving the socket at the next layer, and returns null early when the MCS
 * choice marks a disconnect. Subclasses copy a parsed instance and keep reading from the same
 * PduMemoryStream, so that stream's position carries state from the header readers to the subclass
 * parsers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class Response
    {
        // T.123
        private byte version;           // X.224 Classes and Option Flags
        private byte reserved;          // X.224 Classes and Option Flags
        private UInt16 length;          // Bytes: 2

        // X.224
        private byte x224Length;        // Length Indicator
        private byte x224Type;          // X.224 Connection Request (X.224 CR) TPDU code = 1110(binary)	
        private UInt16 x224DestRef;     // Dst-ref
        private UInt16 x224SourceRef;   // Src-ref (set to zero)
        private byte x224ClassAndOptions;   // Class and Option Flags
        private byte x224EOT;           // EOT

        // DomainMCSPDU
        private byte DomainMCSPDUChoice; // DomainMCSPDU with sendDataRequest CHOICE
        private UInt16 DomainMCSPDUInitiator; // initiator: 1007
        private UInt16 domainMCSPDUChannelId; // channelId: 1003 (I/O Channel ID) for global channel, > 1003 (1004, 1005, 1006, ...) for static virtual channels 
        private byte DomainMCSPDUSendDataRequestPrioritySeg; // dataPriority use high(10), Segmentation (0x30 means begin and end) Mapped to  2 Bits
        private UInt16 DomainMCSPDUUserDataLength; // userData (length of following data)

        // Security Header
        private UInt16 tsSecurityHeaderFlags;
        private UInt16 tsSecurityHeaderFlagsHi;

        // PDU Memory Stream
        private MemoryStream pduMemoryStream;

        // Share Control Header
        private UInt16 shareControlTotalLength, shareControlPDUType, shareControlPDUSource;

        // Share Data Header
        private UInt32 shareDataShareId;
        private byte shareDataPad, shareDataStreamId;
        private UInt16 shareDataUncompressedLength;
        private byte shareDataPDUType2, shareDataCompressedType;
        private UInt16 shareDataCompressedLength;

        public ushort DomainMCSPDUChannelId { get => domainMCSPDUChannelId; set => domainMCSPDUChannelId = value; }

        public ushort TsSecurityHeaderFlags { get => tsSecurityHeaderFlags; set => tsSecurityHeaderFlags = value; }

        public ushort TsSecurityHeaderFlagsHi { get => tsSecurityHeaderFlagsHi; set => tsSecurityHeaderFlagsHi = value; }

        public MemoryStream PduMemoryStream { get => pduMemoryStream; set => pduMemoryStream = value; }

        public ushort ShareControlPDUType { get => shareControlPDUType; set => shareControlPDUType = value; }

        public ushort ShareControlPDUSource { get => shareControlPDUSource; set => shareControlPDUSource = value; }

        public byte ShareDataPDUType2 { get => shareDataPDUType2; set => shareDataPDUType2 = value; }

        /// <summary>
        /// Returns the TPKT length field. It is virtual so a subclass can report a different
        /// length, and SynchronizePDU uses it to bound its reads.
        /// </summary>
        protected virtual UInt16 ResponseLength()
        {
            return length;
        }

        public Response() { }
        /// <summary>
        /// The upper six bits of the MCS choice byte hold the PDU type, so shifting right by 2
        /// drops the two low bits before comparing. For example, 0x68 gives 0x1A.
        /// </summary>
        public bool IsSendDataIndication()
        {
            return ((DomainMCSPDUChoice >> 2) == (byte)PacketTypes.RDP_PDU_DATA);
        }
        /// <summary>
        /// True only when every bit of SEC_LICENSE_PKT is set in the low security flags word; the
        /// high word is not consulted.
        /// </summary>
        public bool IsLicensePacket()
        {
            return ((tsSecurityHeaderFlags & (ushort)SecurityHeaderFlags.SEC_LICENSE_PKT) == (ushort)SecurityHeaderFlags.SEC_LICENSE_PKT);
        }
        /// <summary>
        /// Copies every parsed header field and shares the same pduMemoryStream object rather than
        /// its bytes. Reads through the new object therefore advance the position the original
        /// sees.
        /// </summary>
        public Response(Response r)
        {
            version = r.version;
            reserved = r.reserved;
            length = r.length;
            x224Length = r.x224Length;
            x224Type = r.x224Type;
            x224DestRef = r.x224DestRef;
            x224SourceRef = r.x224SourceRef;
            x224ClassAndOptions = r.x224ClassAndOptions;
            x224EOT = r.x224EOT;
            DomainMCSPDUChoice = r.DomainMCSPDUChoice;
            DomainMCSPDUInitiator = r.DomainMCSPDUInitiator;
            domainMCSPDUChannelId = r.domainMCSPDUChannelId;
            DomainMCSPDUSendDataRequestPrioritySeg = r.DomainMCSPDUSendDataRequestPrioritySeg;
            DomainMCSPDUUserDataLength = r.DomainMCSPDUUserDataLength;
            tsSecurityHeaderFlags = r.tsSecurityHeaderFlags;
            tsSecurityHeaderFlagsHi = r.tsSecurityHeaderFlagsHi;
            shareControlTotalLength = r.shareControlTotalLength;
            shareControlPDUType = r.shareControlPDUType;
            shareControlPDUSource = r.shareControlPDUSource;
            shareDataShareId = r.shareDataShareId;
            shareDataPad = r.shareDataPad;
            shareDataStreamId = r.shareDataStreamId;
            shareDataUncompressedLength = r.shareDataUncompressedLength;
            shareDataPDUType2 = r.shareDataPDUType2;
            shareDataCompressedType = r.shareDataCompressedType;
            shareDataCompressedLength = r.shareDataCompressedLength;
            pduMemoryStream = r.pduMemoryStream;
        }
        /// <summary>
        /// True when more than 3 unread bytes remain. For example, Length 20 at Position 17 leaves
        /// 3 and returns false, while Position 16 leaves 4 and returns true. A null stream returns
        /// false.
        /// </summary>
        public bool HasMoreData()
        {
            if (pduMemoryStream == null)
            {
                return false;
            }
            return (((pduMemoryStream.Length - pduMemoryStream.Position) > 3) ? true : false);
        }

        /// <summary>
        /// Reads only the 4-byte TPKT header and always consumes the version byte, unlike
        /// ReadTpktheader.
        /// </summary>
        protected static void FromNetworkStream(Response response, NetworkStream ns)
        {
            response.version = (byte)ns.ReadByte();
            response.reserved = (byte)ns.ReadByte();
            response.length = BigEndian.ReadUInt16(ns);
        }
        /// <summary>
        /// The readers must run in this order because each one consumes exact field widths from the
        /// socket. isDisconnect is only ever set to true on this path, so callers need to pass it
        /// in as false. When it comes back true, the security header and payload remain unread.
        /// </summary>
        public static Response FromNetworkStream2(byte version, NetworkStream ns, ushort ioChannelId, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount, ref bool isDisconnect)
        {
            Response r = new Response();
            
            ReadTpktheader(r, ns, version);
            ReadX224DataTPDU(r, ns);
            ReadDomainMCSPDU(r, ns, ref isDisconnect);
            
            if (isDisconnect)
            {
                return null;
            }

            ReadSecurityHeader(r, ns);
            ReadPDU(r, ns, ioChannelId, rc4, clientDecryptKey128, macKey128, clientDecryptCheckSumUseCount);

            return r;
        }

        /// <summary>
        /// When responseLength is below expectedResponseLength, returns false without reading and
        /// leaves b null. Otherwise it reads totalBytes bytes into a new array through Utils.Read
        /// and returns true.
        /// </summary>
        protected static Boolean ReadBytes(int totalBytes, UInt16 responseLength, ushort expectedResponseLength, NetworkStream ns, out byte[] b)
        {
            b = null;

            // Check The Current Response Length to Ensure Proper Byte Reading
            if (responseLength < expectedResponseLength)
            {
                return false;
            }

            byte[] buff = new byte[totalBytes];
            b = buff;
            Utils.Read(b, b.Length, ns);
            return true;
        }

        //TPKT Header. RDP uses TPKT version 3.
        //TPKT version 3 was described in RFC 2006.TPKT header is used to transmit data over TCP.
        public static void ReadTpktheader(Response r, NetworkStream ns, byte version)
        {
            // A version of 0 means the version byte is read here. Any other value skips that byte
            // and records 3, so the caller must already have consumed it.
            if (version == 0)
            {
                r.version = (byte)ns.ReadByte();
            }
            else
            {
                r.version = 3;
            }
            r.reserved = (byte)ns.ReadByte();
            // TPKT and MCS lengths are big-endian, while the security header and the RDP fields
            // after it are read little-endian.
            r.length = BigEndian.ReadUInt16(ns);
        }

        public static void ReadX224DataTPDU(Response r, NetworkStream ns)
        {
            r.x224Length = (byte)ns.ReadByte();
            r.x224Type = (byte)ns.ReadByte();
            // Type 0xF0 takes the short form, one more byte. Any other type reads the longer form:
            // two 16-bit references and a class byte, 5 bytes.
            if (r.x224Type == 0xF0)
            {
                r.x224EOT = (byte)ns.ReadByte();
            }
            else
            {
                r.x224DestRef = LittleEndian.ReadUInt16(ns);
                r.x224SourceRef = LittleEndian.ReadUInt16(ns);
                r.x224ClassAndOptions = (byte)ns.ReadByte();
            }
        }
        private static void ReadDomainMCSPDUChoice(Response r, NetworkStream ns)
        {
            r.DomainMCSPDUChoice = (byte)ns.ReadByte();
        }

        public static void ReadDomainMCSPDU(Response r, NetworkStream ns, ref bool isDisconnect)
        {
            ReadDomainMCSPDUChoice(r, ns);

            // A choice of 8 after dropping the low two bits stops parsing before any more bytes
            // are read. Bytes 0x20 through 0x23 all qualify.
            if (r.DomainMCSPDUChoice >> 2 == 8)
            {
                isDisconnect = true;
                return;
            }

            r.DomainMCSPDUInitiator = BigEndian.ReadUInt16(ns);
            r.domainMCSPDUChannelId = BigEndian.ReadUInt16(ns);
            r.DomainMCSPDUSendDataRequestPrioritySeg = (byte)ns.ReadByte();
            // Length uses one byte when its top bit is clear. When the top bit is set, that byte
            // and the next form a 15-bit big-endian length. For example, 0x81 0x0C: 0x81 shifted
            // gives 0x8100, OR 0x0C gives 0x810C, and masking 0x8000 leaves 0x010C = 268.
            r.DomainMCSPDUUserDataLength = (ushort)ns.ReadByte();

            if ((r.DomainMCSPDUUserDataLength & 0x80) == 0x80)
            {
                r.DomainMCSPDUUserDataLength = (ushort)(r.DomainMCSPDUUserDataLength << 8);
                r.DomainMCSPDUUserDataLength = (ushort)(r.DomainMCSPDUUserDataLength | (ushort)ns.ReadByte());
                r.DomainMCSPDUUserDataLength = (ushort)(r.DomainMCSPDUUserDataLength & ~0x8000);
            }
        }

        //Security Header
        public static void ReadSecurityHeader(Response r, NetworkStream ns)
        {
            // Both words are read to keep the stream aligned, but only the low word is tested for
            // encryption, checksum and licence flags.
            r.tsSecurityHeaderFlags = LittleEndian.ReadUInt16(ns);
            r.tsSecurityHeaderFlagsHi = LittleEndian.ReadUInt16(ns);
        }
       
        public static Boolean ReadPDU(Response r, NetworkStream ns, ushort ioChannelId, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            if ((r.tsSecurityHeaderFlags & (ushort)SecurityHeaderFlags.SEC_ENCRYPT) == (ushort)SecurityHeaderFlags.SEC_ENCRYPT)
            {
                //RC4 Encrypted. Signature: HMAC_MD5. SignatureLength: 8
                if (r.DomainMCSPDUUserDataLength < 4 + 8)
                {
                    return false;
                }
                byte[] _signature = new byte[8];
                Utils.Read(_signature, _signature.Length, ns);

                // Payload size is the user data length minus the header and signature; for
                // example, 100 gives 88 bytes.
                byte[] _encryptedString = new byte[r.DomainMCSPDUUserDataLength - 4 - 8];
                Utils.Read(_encryptedString, _encryptedString.Length, ns);

                // The signature is recomputed over the decrypted bytes, salted with their length
                // as a 4-byte int in BitConverter's machine byte order.
                _encryptedString = rc4.Decrypt(clientDecryptKey128, _encryptedString);
                byte[] encryptedStringLength = BitConverter.GetBytes(_encryptedString.Length);
                byte[] clientDecryptCheckSumUseCountBytes = BitConverter.GetBytes(clientDecryptCheckSumUseCount);
                byte[] computedSignature;
                // With SEC_SECURE_CHECKSUM set, the caller's use count is added as an extra salt,
                // so caller and server must agree on that count.
                if ((r.tsSecurityHeaderFlags & (ushort)SecurityHeaderFlags.SEC_SECURE_CHECKSUM) == (ushort)SecurityHeaderFlags.SEC_SECURE_CHECKSUM)
                {
                    computedSignature = NonFIPSHelpers.SaltedMAC(macKey128, encryptedStringLength, _encryptedString, clientDecryptCheckSumUseCountBytes);
                }
                else
                {
                    computedSignature = NonFIPSHelpers.SaltedMAC(macKey128, encryptedStringLength, _encryptedString); ;
                }
                // A mismatch returns false before pduMemoryStream is assigned, so none of the
                // later readers run.
                if (!_signature.SequenceEqual(computedSignature))
                {
                    return false;
                }
                r.pduMemoryStream = new MemoryStream(_encryptedString, 0, _encryptedString.Length);
            }
            else//非encrypt
            {
                // Without encryption only the 4 header bytes are subtracted; for example, 50 gives
                // a 46-byte payload.
                if (r.DomainMCSPDUUserDataLength < 4)
                {
                    return false;
                }
                byte[] _encryptedString = new byte[r.DomainMCSPDUUserDataLength - 4];
                Utils.Read(_encryptedString, _encryptedString.Length, ns);
                r.pduMemoryStream = new MemoryStream(_encryptedString);
            }
            // The share control header is read only for non-licence packets on the I/O channel.
            // Virtual-channel and licence payloads stay at position 0 for their own parsers.
            if (r.domainMCSPDUChannelId == ioChannelId && (!r.IsLicensePacket()))
            {
                //Share Control PDU			
                ReadShareControlHeaderPDU(r);
            }
            return true;
        }

        public static void ReadShareControlHeaderPDU(Response r)
        {
            //Share Control PDU			
            r.shareControlTotalLength = LittleEndian.ReadUInt16(r.pduMemoryStream);
            r.shareControlPDUType = LittleEndian.ReadUInt16(r.pduMemoryStream);
            // A total length of 4 covers only the length and type words, so the source word is
            // read only when the length exceeds 4.
            if (r.shareControlTotalLength > 4)
            {
                r.shareControlPDUSource = LittleEndian.ReadUInt16(r.pduMemoryStream);
            }
        }
        /// <summary>
        /// Reads 12 bytes (4+1+1+2+1+1+2) and must follow ReadShareControlHeaderPDU, so that the
        /// stream starts at the share data header.
        /// </summary>
        public static void ReadShareDataHeaderPDU(Response r)
        {
            r.shareDataShareId = LittleEndian.ReadUInt32(r.pduMemoryStream);
            r.shareDataPad = (byte)r.pduMemoryStream.ReadByte();
            r.shareDataStreamId = (byte)r.pduMemoryStream.ReadByte();
            r.shareDataUncompressedLength = LittleEndian.ReadUInt16(r.pduMemoryStream);
            r.shareDataPDUType2 = (byte)r.pduMemoryStream.ReadByte();
            r.shareDataCompressedType = (byte)r.pduMemoryStream.ReadByte();
            r.shareDataCompressedLength = LittleEndian.ReadUInt16(r.pduMemoryStream);
        }

        /// <summary>
        /// Reads the 4 bytes that follow the share data header, so it must be called after
        /// ReadShareDataHeaderPDU.
        /// </summary>
        public static uint ReadSaveSessionInfoType(Response r)
        {
            return LittleEndian.ReadUInt32(r.pduMemoryStream);
        }
    }
}
