/*
 * Holds the fields of an RTP fixed header and serves as the base for media-specific packet types.
 * It can decode those fields from a received buffer or write them big-endian into an outgoing one.
 * The parameterless constructor allocates an output buffer of the shared static length for packets
 * being built. The (data, length) constructor only decodes the header and leaves OutputBuffer
 * null. GenerateHeader advances the sequence number, then writes version, marker, payload type,
 * sequence, timestamp and SSRC into the first 12 bytes.
 */
using System;

namespace ValreTro.Net.Rtp
{
    public class RtpPacket
    {
        #region Variables
        // RTP Header
        public const int rtpHeaderLength = 12;

        //----------
        // Rtp Fixed header fields
        //----------
        protected int version;
        protected byte padding;
        protected byte extension;
        /// <summary>
        /// Holds the low four bits of byte 0, the CSRC count, not a CSRC identifier.
        /// </summary>
        protected int csrc;
        protected bool marker;
        protected int payloadType;
        protected UInt16 sequenceNo;
        protected UInt32 timestamp;
        protected UInt32 ssrc;

        protected int payloadLength;
        protected byte[] outputBuffer;
        protected int bufferLength;
        protected bool isStartingFrame;

        /// <summary>
        /// The initializer runs for both constructors, so decoded packets also start with
        /// SendToDecoder true.
        /// </summary>
        protected bool sendToDecoder = true;

        public bool SendToDecoder
        {
            get
            {
                return sendToDecoder;
            }
            set
            {
                sendToDecoder = value;
            }
        }

        #endregion

        #region Properties

        public int Version
        {
            get
            { return version; }
            set
            { version = value; }
        }

        public int PayloadType
        {
            get
            { return payloadType; }
            set
            { payloadType = value; }
        }

        public UInt32 TimeStamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        public byte[] OutputBuffer
        {
            get
            { return outputBuffer; }
            set
            { outputBuffer = value; }
        }

        public bool IsStartingFrame
        {
            get
            { return isStartingFrame; }
            set
            { isStartingFrame = value; }
        }

        public bool Marker
        {
            get { return marker; }
        }
        public UInt16 SequenceNo
        {
            get { return sequenceNo; }
        }

        public UInt32 SSRC
        {
            get
            { return ssrc; }
            set
            { ssrc = value; }
        }

        public int CSRC
        {
            get
            { return csrc; }
            set
            { csrc = value; }
        }

        public int BufferLength
        {
            get
            { return bufferLength; }
            set
            { bufferLength = value; }
        }

        /// <summary>
        /// Static, so a new value sizes buffers of every packet type, but only for packets
        /// constructed afterwards.
        /// </summary>
        static public int MaxPacketLength
        {
            get { return rtpPacketLength; }
            set { rtpPacketLength = value; }
        }
        #endregion

        #region Constructors

        protected RtpPacket()
        {
            sequenceNo = 0;
            bufferLength = RtpPacket.rtpPacketLength;
            outputBuffer = new byte[rtpPacketLength];
            sendToDecoder = true;
        }

        public virtual int OctetCount()
        {
            return 0;
        }
        protected UInt16 SetNextSequenceNumber()
        {
            // Wraps explicitly from 65535 to 0, keeping to the 16-bit sequence space.
            if (sequenceNo == System.UInt16.MaxValue)
            {
                sequenceNo = 0;
            }
            else
            {
                sequenceNo++;
            }
            return sequenceNo;
        }

        #endregion

        #region Methods

        public virtual int CreateAudioPacket(byte[] data, int dataOffset, RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters, int extraAuthBytes)
        {
                // Only derived packet types that override this can build audio payloads; the base
                // always throws.
                throw new System.MissingMemberException();
        }

        protected void GenerateHeader()
        {
            // The sequence number advances even when the buffer check below then skips writing the
            // header.
            SetNextSequenceNumber();

            if (outputBuffer == null || outputBuffer.Length < RtpPacket.rtpHeaderLength)
            { // something happened to output buffer
                return;
            }

            // Version, marker and payload type are ORed in, so bytes 0 and 1 must start at zero;
            // version 2 gives 0x80.
            outputBuffer[0] |= (byte)((version & 0x03) << 6);
            if (marker)
            {
                outputBuffer[1] |= 0x80;
            }

            outputBuffer[1] |= (byte)(payloadType & 0x7f);

            // Bytes 2 to 11 are big-endian: sequence 0x1234 writes 0x12 then 0x34.
            outputBuffer[2] = (byte)(sequenceNo >> 8);
            outputBuffer[3] = (byte)(sequenceNo);

            outputBuffer[4] = (byte)(timestamp >> 24);
            outputBuffer[5] = (byte)(timestamp >> 16);
            outputBuffer[6] = (byte)(timestamp >> 8);
            outputBuffer[7] = (byte)(timestamp);

            outputBuffer[8] = (byte)(ssrc >> 24);
            outputBuffer[9] = (byte)(ssrc >> 16);
            outputBuffer[10] = (byte)(ssrc >> 8);
            outputBuffer[11] = (byte)(ssrc);
        }

        protected RtpPacket(byte[] data, int dataLength)
        {

            // Only decodes the header; OutputBuffer and BufferLength keep their defaults of null
            // and 0.
            DecodeRtpHeader(data, dataLength);
        }

        public void DecodeRtpHeader(byte[] data, int dataLength) // a rtp packet could only carry one video frame/audio sample
        {
            // Null or too-short input returns silently, leaving every header field as it was.
            if (data == null || dataLength < RtpPacket.rtpHeaderLength || data.Length < RtpPacket.rtpHeaderLength)
            {
                return;
            }

            // Byte 0 packs version (2 bits), padding, extension and CSRC count (4 bits);
            // payloadLength later becomes dataLength minus 12, so 172 bytes give 160.
            version = data[0] >> 6;
            padding = (byte)((data[0] >> 5) & 0x01);
            extension = (byte)((data[0] >> 4) & 0x01);
            csrc = data[0] & 0x0f;

            marker = ((data[1] >> 7) & 0x01) == 1 ? true : false;
            payloadType = data[1] & 0x7f;
            // BitConverter reads in host byte order, so the unconditional byte swap yields the
            // big-endian network value on little-endian hosts.
            sequenceNo = HostToNetworkOrderShort(BitConverter.ToUInt16(data, 2));
            timestamp = SwapUnsignedInt(BitConverter.ToUInt32(data, 4));
            ssrc = SwapUnsignedInt(BitConverter.ToUInt32(data, 8));

            // Length of data not including rtp fixed header, CSRC, and extensions if there are any extensions 
            payloadLength = dataLength - RtpPacket.rtpHeaderLength;
        }

        protected UInt32 SwapUnsignedInt(UInt32 source)
        {
            // Reverses all four bytes, e.g. 0x11223344 becomes 0x44332211.
            return (((source & 0x000000FF) << 24) | ((source & 0x0000FF00) << 8) | ((source & 0x00FF0000) >> 8) | ((source & 0xFF000000) >> 24));
        }

        protected ushort HostToNetworkOrderShort(UInt16 host)
        {
            // Swaps the two bytes regardless of host order, e.g. 0x1234 becomes 0x3412.
            return (UInt16) ((((host & 0xff) << 8) | (host >> 8) & 0xff));
        }

        #endregion

        /// <summary>
        /// Shared default size for new outgoing buffers; read and written through MaxPacketLength.
        /// </summary>
        protected static int rtpPacketLength = 1250 ;
    }
}
