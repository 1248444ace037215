using System;
using System.IO;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// H.264 over RTP in non-interleaved mode (RFC 6184): single NAL unit packets, STAP-A
    /// aggregates and FU-A fragments. Received packets come out as Annex B byte stream (each NAL
    /// unit after a 00 00 00 01 start code); IsStartingFrame marks a packet that begins a NAL
    /// unit.
    /// </summary>
    class RtpPacketH264Video : RtpPacket
    {
        const int StapA = 24;
        const int FuA = 28;
        const int FuHeaderLength = 2;

        static readonly byte[] StartCode = { 0, 0, 0, 1 };

        int encodeOctetCount = 0;

        public RtpPacketH264Video(byte[] data, int dataLength)
            : base(data, dataLength)
        {
            DecodeVideo(data, dataLength);
        }

        public RtpPacketH264Video()
            : base()
        {
        }

        public override int OctetCount()
        {
            return encodeOctetCount;
        }

        void DecodeVideo(byte[] data, int dataLength)
        {
            outputBuffer = null;
            if (data == null || dataLength > data.Length || payloadLength < 1)
            {
                return;
            }

            int index = rtpHeaderLength;
            int nalType = data[index] & 0x1f;
            var output = new MemoryStream(payloadLength + StartCode.Length);

            if (nalType >= 1 && nalType <= 23)
            {
                isStartingFrame = true;
                output.Write(StartCode, 0, StartCode.Length);
                output.Write(data, index, payloadLength);
            }
            else if (nalType == StapA)
            {
                // each aggregated NAL unit follows its 16-bit size
                isStartingFrame = true;
                index++;
                while (index + 2 <= dataLength)
                {
                    int size = (data[index] << 8) | data[index + 1];
                    index += 2;
                    if (size == 0 || index + size > dataLength)
                    {
                        break;
                    }
                    output.Write(StartCode, 0, StartCode.Length);
                    output.Write(data, index, size);
                    index += size;
                }
            }
            else if (nalType == FuA && payloadLength > FuHeaderLength)
            {
                // the start fragment carries the NAL header rebuilt from the FU indicator
                // (F and NRI bits) and the FU header (type)
                byte fuHeader = data[index + 1];
                isStartingFrame = (fuHeader & 0x80) != 0;
                if (isStartingFrame)
                {
                    output.Write(StartCode, 0, StartCode.Length);
                    output.WriteByte((byte)((data[index] & 0xe0) | (fuHeader & 0x1f)));
                }
                output.Write(data, index + FuHeaderLength, payloadLength - FuHeaderLength);
            }
            else
            {
                // STAP-B, MTAP and FU-B belong to the interleaved mode, which is not used; the
                // packet has no output and the receiver drops it
                return;
            }

            outputBuffer = output.ToArray();
            bufferLength = outputBuffer.Length;
        }

        /// <summary>
        /// Builds the next RTP packet of one NAL unit (given without its start code), from
        /// nalOffset on: the whole NAL unit when it fits one packet, else the next FU-A fragment.
        /// The marker bit is set on the last packet of the last NAL unit of a frame.
        /// </summary>
        /// <returns>The number of NAL unit bytes used; the caller adds it to nalOffset until the
        /// whole NAL unit is sent.</returns>
        public int CreateVideoPacket(byte[] nal, int nalOffset, bool lastNalOfFrame, int extraAuthBytes)
        {
            int maxPayload = RtpPacket.rtpPacketLength - rtpHeaderLength;

            if (nalOffset == 0 && nal.Length <= maxPayload)
            {
                marker = lastNalOfFrame;
                bufferLength = rtpHeaderLength + nal.Length;
                outputBuffer = new byte[bufferLength + extraAuthBytes];
                GenerateHeader();
                Buffer.BlockCopy(nal, 0, outputBuffer, rtpHeaderLength, nal.Length);
                encodeOctetCount += nal.Length;
                return nal.Length;
            }

            // FU-A: the NAL header byte is not sent itself, its bits go into the FU indicator
            // and FU header of every fragment
            bool start = nalOffset == 0;
            int dataOffset = start ? 1 : nalOffset;
            int fragmentLength = Math.Min(maxPayload - FuHeaderLength, nal.Length - dataOffset);
            bool end = dataOffset + fragmentLength == nal.Length;

            marker = end && lastNalOfFrame;
            bufferLength = rtpHeaderLength + FuHeaderLength + fragmentLength;
            outputBuffer = new byte[bufferLength + extraAuthBytes];
            GenerateHeader();
            outputBuffer[rtpHeaderLength] = (byte)((nal[0] & 0xe0) | FuA);
            outputBuffer[rtpHeaderLength + 1] = (byte)((start ? 0x80 : 0) | (end ? 0x40 : 0) | (nal[0] & 0x1f));
            Buffer.BlockCopy(nal, dataOffset, outputBuffer, rtpHeaderLength + FuHeaderLength, fragmentLength);
            encodeOctetCount += FuHeaderLength + fragmentLength;

            return dataOffset + fragmentLength - nalOffset;
        }
    }
}
