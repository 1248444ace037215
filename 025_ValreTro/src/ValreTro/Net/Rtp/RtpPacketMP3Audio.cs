using System;
using System.IO;

namespace ValreTro.Net.Rtp
{
    /// <summary>
    /// MP3 ADUs, "mpa-robust" (RFC 5219 4.3): each ADU (or fragment of one) follows a descriptor of
    /// one byte (C, T=0, 6-bit size) or two bytes (C, T=1, 14-bit size); C marks a continuation
    /// fragment. The output is the ADU bytes without descriptors.
    /// </summary>
    class RtpPacketMP3Audio : RtpPacket
    {
        public RtpPacketMP3Audio(byte[] data, int dataLength)
            : base(data, dataLength)
        {
            DecodeAudio(data, dataLength);
        }

        public RtpPacketMP3Audio()
            : base()
        {
        }

        void DecodeAudio(byte[] data, int dataLength)
        {
            if (data == null || dataLength > data.Length || payloadLength < 1)
            {
                return;
            }

            int index = rtpHeaderLength;
            isStartingFrame = (data[index] & 0x80) == 0;

            var output = new MemoryStream(payloadLength);
            while (index < dataLength)
            {
                int size;
                if ((data[index] & 0x40) == 0)
                {
                    size = data[index] & 0x3f;
                    index += 1;
                }
                else
                {
                    if (index + 2 > dataLength)
                    {
                        break;
                    }
                    size = ((data[index] & 0x3f) << 8) | data[index + 1];
                    index += 2;
                }

                // a fragmented ADU gives its whole size; this packet holds the part up to its end
                size = Math.Min(size, dataLength - index);
                output.Write(data, index, size);
                index += size;
            }

            outputBuffer = output.ToArray();
        }
    }
}
