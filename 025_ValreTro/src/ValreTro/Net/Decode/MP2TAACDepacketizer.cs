using System;
using System.Net;
using FENVAVEL.Inputs;

namespace ValreTro.Net.Decode
{
    /// <summary>
    /// Takes the ADTS AAC stream of an MPEG-2 transport stream over UDP and raises each AAC frame
    /// (with its ADTS header) with its 90 kHz time stamp: the PES time stamp for the first frame
    /// of a PES packet, advanced by each frame's samples for the next.
    /// </summary>
    public class MP2TAACDepacketizer : MP2TDepacketizerBase
    {
        private const byte StreamTypeAdtsAac = 0x0F;
        private const int AdtsHeaderLength = 7;
        private const int SamplesPerRawDataBlock = 1024;

        private static readonly int[] SamplingFrequencies =
            { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        public event EventHandler<MediaDataBaseEventArgs> AudioFrameEvent = (s, e) => { };

        public MP2TAACDepacketizer() : base(StreamTypeAdtsAac)
        {
        }

        public void Startup(IPAddress address, int port)
        {
            Startup(address, port, true);
        }

        protected override void OnPesPacket(byte[] payload, long timeStamp, bool isComplete)
        {
            int offset = 0;
            while (offset + AdtsHeaderLength <= payload.Length)
            {
                int frequencyIndex = (payload[offset + 2] >> 2) & 0x0F;
                int frameLength = ((payload[offset + 3] & 0x03) << 11) | (payload[offset + 4] << 3) | (payload[offset + 5] >> 5);
                if (payload[offset] != 0xFF || (payload[offset + 1] & 0xF0) != 0xF0 ||
                    frameLength < AdtsHeaderLength || offset + frameLength > payload.Length ||
                    frequencyIndex >= SamplingFrequencies.Length)
                {
                    Log.Warn("AAC data without an ADTS frame dropped ({0} bytes)", payload.Length - offset);
                    return;
                }

                var frame = new byte[frameLength];
                Array.Copy(payload, offset, frame, 0, frameLength);
                AudioFrameEvent(this, new MediaDataBaseEventArgs
                                          {
                                              mediaData = new MediaData
                                                              {
                                                                  Media = frame,
                                                                  TimeStamp = timeStamp,
                                                                  IsDataComplete = isComplete
                                                              }
                                          });

                int rawDataBlocks = (payload[offset + 6] & 0x03) + 1;
                timeStamp += rawDataBlocks * SamplesPerRawDataBlock * 90000L / SamplingFrequencies[frequencyIndex];
                offset += frameLength;
            }
        }
    }
}
