using System;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// MPEG-1/2 audio (RFC 2250 3.5): a 4-byte header (16 bits zero, 16-bit fragment offset)
    /// before the audio frame or the fragment of it.
    /// </summary>
    class RtpPacketMpeg1Or2Layer3Audio : RtpPacket
    {
        const int MpaHeaderLength = 4;

        int encodeOctetCount = 0;

        public RtpPacketMpeg1Or2Layer3Audio(byte[] data, int dataLength)
            : base(data, dataLength)
        {
            DecodeAudio(data, dataLength);
        }

        public RtpPacketMpeg1Or2Layer3Audio()
            : base()
        {
        }

        public override int OctetCount()
        {
            return encodeOctetCount;
        }

        void DecodeAudio(byte[] data, int dataLength)
        {
            if (data == null || dataLength > data.Length || payloadLength < MpaHeaderLength)
            {
                return;
            }

            int fragmentOffset = (data[rtpHeaderLength + 2] << 8) | data[rtpHeaderLength + 3];
            isStartingFrame = fragmentOffset == 0;

            outputBuffer = new byte[payloadLength - MpaHeaderLength];
            Buffer.BlockCopy(data, rtpHeaderLength + MpaHeaderLength, outputBuffer, 0, outputBuffer.Length);
        }

        /// <summary>
        /// data holds one audio frame; dataOffset is where this packet's fragment starts.
        /// </summary>
        public override int CreateAudioPacket(byte[] data, int dataOffset, RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters, int extraAuthBytes)
        {
            int payload = Math.Min(data.Length - dataOffset, RtpPacket.rtpPacketLength - rtpHeaderLength - MpaHeaderLength);

            // as with AAC, the marker is set on the packet that ends the frame
            marker = dataOffset + payload == data.Length;
            bufferLength = rtpHeaderLength + MpaHeaderLength + payload;
            outputBuffer = new byte[bufferLength + extraAuthBytes];
            GenerateHeader();
            outputBuffer[rtpHeaderLength + 2] = (byte)(dataOffset >> 8);
            outputBuffer[rtpHeaderLength + 3] = (byte)dataOffset;
            Buffer.BlockCopy(data, dataOffset, outputBuffer, rtpHeaderLength + MpaHeaderLength, payload);

            encodeOctetCount += MpaHeaderLength + payload;
            return payload;
        }
    }
}
