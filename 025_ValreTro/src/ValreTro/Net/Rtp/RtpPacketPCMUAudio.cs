using System;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// G.711 mu-law audio (RFC 3551): the payload is the samples themselves, one byte each.
    /// </summary>
    class RtpPacketPCMUAudio : RtpPacket
    {
        int encodeOctetCount = 0;

        public RtpPacketPCMUAudio(byte[] data, int dataLength)
            : base(data, dataLength)
        {
            DecodeAudio(data, dataLength);
        }

        public RtpPacketPCMUAudio()
            : base()
        {
        }

        public override int OctetCount()
        {
            return encodeOctetCount;
        }

        void DecodeAudio(byte[] data, int dataLength)
        {
            if (data == null || dataLength > data.Length || payloadLength < 0)
            {
                return;
            }

            isStartingFrame = true;
            outputBuffer = new byte[payloadLength];
            Buffer.BlockCopy(data, rtpHeaderLength, outputBuffer, 0, payloadLength);
        }

        public override int CreateAudioPacket(byte[] data, int dataOffset, RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters, int extraAuthBytes)
        {
            int payload = Math.Min(data.Length - dataOffset, RtpPacket.rtpPacketLength - rtpHeaderLength);

            // as with AAC, the marker is set on the packet that ends the data
            marker = dataOffset + payload == data.Length;
            bufferLength = rtpHeaderLength + payload;
            outputBuffer = new byte[bufferLength + extraAuthBytes];
            GenerateHeader();
            Buffer.BlockCopy(data, dataOffset, outputBuffer, rtpHeaderLength, payload);

            encodeOctetCount += payload;
            return payload;
        }
    }
}
