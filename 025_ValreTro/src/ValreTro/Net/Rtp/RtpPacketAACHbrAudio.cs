/*
 * Parses and builds RTP payloads in the AAC high-bit-rate layout, where a 16-bit count of header
 * bits precedes a block of AU headers that each carry an access-unit size and an index. On
 * receive, the data constructor lets the base parse the RTP header, then DecodeAudio reads the AU
 * headers, sums the sizes they give and copies that many media bytes into outputBuffer. On send,
 * CreateAudioPacket writes one AU header per packet, fills as much media as fits and adds the
 * bytes it placed to encodeOctetCount, which OctetCount reports.
 */
using System;
using System.Text;
using System.Net;

namespace ValreTro.Net.Rtp
{
    class RtpPacketAACHbrAudio : RtpPacket
    {
        /// <summary>
        /// Running total of media bytes placed by all CreateAudioPacket calls on this instance.
        /// </summary>
        int encodeOctetCount = 0;

        /// <summary>
        /// DecodeAudio uses rtpHeaderLength, payloadLength and marker from the base class, so it
        /// runs after the base constructor has handled the packet.
        /// </summary>
        public RtpPacketAACHbrAudio(byte[] data, int dataLength, RtpPacketMediaFormatParametersAACHbrAudio rtpPacketMediaFormatParameters)
            : base(data, dataLength)
        {
            DecodeAudio(data, dataLength, rtpPacketMediaFormatParameters);
        }

        /// <summary>
        /// Yields an empty packet that is filled by CreateAudioPacket.
        /// </summary>
        public RtpPacketAACHbrAudio()
            : base()
        {
        }
        public override int OctetCount()
        {
            return encodeOctetCount;
        }

        // Get Left Most Bits value as interget
        private int ReadLeftMostBits(ushort bits, byte[] data, int offset) 
        {
            // Rounds the bit count up to whole bytes and reads them big-endian, then shifts off
            // the unused low bits; for bits 13 and bytes 0x00 0x68, 0x0068 >> 3 gives 13.
            int bytes = (bits / 8) + (bits % 8 == 0? 0 : 1) ;
            int resultValue = 0;
           
            for (int i = 0; i < bytes; i++)
            {
                resultValue = (resultValue << 8) + data[offset + i];
            }

            int rightShift = (bytes * 8) - bits;

            return (resultValue >> rightShift);
        }

        public void DecodeAudio(byte[] data, int dataLength, RtpPacketMediaFormatParametersAACHbrAudio rtpPacketMediaFormatParameters)
        {
            isStartingFrame = marker;
             
            // get length of the AU header section in bits
            UInt16 SizeLength = rtpPacketMediaFormatParameters.SizeLength;
            UInt16 IndexLength = rtpPacketMediaFormatParameters.IndexLength;
            UInt16 IndexDeltaLength = rtpPacketMediaFormatParameters.IndexDeltaLength;

            int parsingIndex = rtpHeaderLength; // current position in RTP packet header

            int ParsingPayloadLength = payloadLength;

            // With SizeLength zero nothing is parsed and outputBuffer is left untouched.
            if (SizeLength > 0)
            {
                // Ensures the two length bytes after the RTP header lie inside the buffer before
                // they are read.
                if (data == null || dataLength > data.Length || dataLength < parsingIndex + 2)
                {
                    return;
                }

                int headerSizeInBits = HostToNetworkOrderShort(BitConverter.ToUInt16(data, rtpHeaderLength));
                parsingIndex += 2;

                int auHeadersIndex = parsingIndex;
                // Rounds bits up to bytes, so both 13 and 16 bits take 2 bytes.
                int auHeaderSizeInBytes = (headerSizeInBits + 7) / 8;
                if (parsingIndex + auHeaderSizeInBytes > dataLength)
                {
                    return;
                }

                parsingIndex = parsingIndex + auHeaderSizeInBytes;

                int auHeaderCount = 0;
                // Bits left after the first header; for SizeLength 13, IndexLength 3,
                // IndexDeltaLength 3 and 32 header bits this is 16, giving 1 + 16 / 16 = 2
                // headers.
                int leftSizeInBits = headerSizeInBits - (SizeLength + IndexLength);

                if ((leftSizeInBits >= 0) && ((SizeLength + IndexDeltaLength) > 0))
                {
                    auHeaderCount = 1 + leftSizeInBits / (SizeLength + IndexDeltaLength);
                }

                if (auHeaderCount > 0)
                {
                    int sizeLengthInBytes = (SizeLength + 7) / 8;
                    if (auHeadersIndex + sizeLengthInBytes > dataLength)
                    {
                        return;
                    }

                    // The first header's size field, held in its top SizeLength bits, starts the
                    // payload total.
                    ParsingPayloadLength = ReadLeftMostBits(SizeLength, data, auHeadersIndex);
                    auHeadersIndex += 2;

                    for (uint auHeaderIndex = 1; auHeaderIndex < auHeaderCount; auHeaderIndex++)
                    {
                        if (auHeadersIndex + sizeLengthInBytes > dataLength)
                        {
                            return;
                        }

                        // the access units follow one another, so the payload holds their sizes summed
                        ParsingPayloadLength += ReadLeftMostBits(SizeLength, data, auHeadersIndex);
                        auHeadersIndex += 2;

                    }
                }
                else
                {
                    // When no whole AU header fits, the payload is taken as everything after the
                    // two length bytes.
                    ParsingPayloadLength = payloadLength-2;
                }


                // Clamps the summed sizes to the bytes actually left after the AU header block.
                if(ParsingPayloadLength > (dataLength - parsingIndex))
                {
                    ParsingPayloadLength = dataLength - parsingIndex; // date lenght overflow
                }

                // A negative length leaves outputBuffer unset rather than failing in the copy.
                if (ParsingPayloadLength < 0)
                {
                    return;
                }

                outputBuffer = new byte[ParsingPayloadLength];
                System.Buffer.BlockCopy(data, parsingIndex, outputBuffer, 0, ParsingPayloadLength);


            }

        }

        public override int CreateAudioPacket(byte[] data, int dataOffset, RtpPacketMediaFormatParameters rtpPacketMediaFormatParametersIn, int extraAuthBytes)
        {
            // Throws InvalidCastException when given parameters of another type.
            RtpPacketMediaFormatParametersAACHbrAudio rtpPacketMediaFormatParameters = (RtpPacketMediaFormatParametersAACHbrAudio)rtpPacketMediaFormatParametersIn;
             
            // have a buffer ready     RtpPacket.rtpPacketLength
            int newOutBuffer = RtpPacket.rtpPacketLength;
                
            // Marker stays false unless the rest of the data fits in this packet, so only the
            // packet ending the frame has it set.
            marker = false;

            // create the au_header length
            UInt16 bytesHeaders = 1; // only have 1 audio header

            UInt16 auHeader = (UInt16)(rtpPacketMediaFormatParameters.SizeLength + rtpPacketMediaFormatParameters.IndexLength);
            // Rounds the header bits up to bytes; 13 + 3 = 16 bits gives 2 bytes, written as the
            // big-endian length value 16.
            UInt16 auHeaderByte = (UInt16)((auHeader / 8) + (auHeader % 8 == 0? 0: 1)) ;
           
            // au_header length in bits
            byte [] auHeaderBitsInBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)(auHeaderByte * bytesHeaders * 8)));
            // The remaining data length moved above the index bits; for 200 bytes and IndexLength
            // 3 this is 1600, and only its low auHeaderByte bytes, 0x06 0x40, are copied later.
            byte [] auHeaderBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((data.Length - dataOffset) << rtpPacketMediaFormatParameters.IndexLength));

            // Data that fits shrinks the packet to its exact size; otherwise the packet keeps the
            // full rtpPacketLength and the media copy is cut to the space left.
            if((data.Length - dataOffset) < RtpPacket.rtpPacketLength - rtpHeaderLength - auHeaderByte  - auHeaderBitsInBytes.Length)
            {
                // pouplate all bytes
                marker = true;
               // copy all bytes
                newOutBuffer = (data.Length - dataOffset) + rtpHeaderLength + auHeaderByte + auHeaderBitsInBytes.Length;
            }

            bufferLength = newOutBuffer;
            // Space for extraAuthBytes is reserved past bufferLength.
            outputBuffer = new byte[bufferLength + extraAuthBytes];

            GenerateHeader(); // generate rtp header section

            // additional headers
            int index = rtpHeaderLength;
  
            //------------------------------------------------
             // size in bytes
            Array.Copy(auHeaderBitsInBytes, 0, outputBuffer, index, auHeaderBitsInBytes.Length);
            index += auHeaderBitsInBytes.Length;

            // au_header
            Array.Copy(auHeaderBytes, auHeaderBytes.Length - auHeaderByte,  outputBuffer, index, auHeaderByte);
            index += auHeaderByte;
            
            // Copy the media data
            Array.Copy(data, dataOffset, outputBuffer, index, Math.Min(data.Length - dataOffset, newOutBuffer - index));

            // Counts only media bytes, leaving out the RTP header, the length field and the AU
            // header.
            encodeOctetCount += newOutBuffer - rtpHeaderLength - auHeaderByte - auHeaderBitsInBytes.Length;

            return newOutBuffer - rtpHeaderLength - auHeaderByte - auHeaderBitsInBytes.Length;
        }
    }
}
