/*
 * Handles a sound-output virtual channel. Process reads the shared header of each incoming message
 * and dispatches on its type. A server format list (type 7) is stored and answered with a client
 * list holding at most the first format with tag 1, which becomes the playback format. Training
 * (type 6) is echoed back as a confirm. Sound comes in two messages: a wave-info (type 2) creates
 * currentWavePacket with the first four data bytes, and the next type-0 message supplies the rest,
 * after which a confirm is sent and the samples go to the RDPProtocol. currentWavePacket and
 * clientSupportedAudioFormat carry state between calls, so wave data is ignored until both are
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using FENVAVEL.Inputs.NetworkProjector.Response;

namespace FENVAVEL.Inputs.NetworkProjector
{
    public class RdpsndChannel : IStaticVirtualChannel
    {
        /// <summary>
        /// Used both to send replies on channelId and to hand finished sound to ProcessUpdateSound.
        /// </summary>
        RDPProtocol rdp;
        UInt16 channelId;

        /// <summary>
        /// Values from the most recent training message, echoed back unchanged by
        /// SendTrainingConfirm.
        /// </summary>
        UInt16 trainingTimeStamp;
        UInt16 trainingPackSize;

        /// <summary>
        /// Formats announced by the server; each type-7 message appends to this list, and nothing
        /// here clears it.
        /// </summary>
        List<AudioFormat> serverAudioFormats;
        /// <summary>
        /// Set by a wave-info message and completed by the following type-0 message; null after a
        /// wave-info body shorter than 12 bytes.
        /// </summary>
        WavePacket currentWavePacket;
        /// <summary>
        /// Playback format picked in SendClientAudioFormatsAndVersion; it stays null if the server
        /// offered no format with tag 1, and then ProcessWavePDU drops all wave data.
        /// </summary>
        AudioFormat clientSupportedAudioFormat;

        public RdpsndChannel(RDPProtocol rdp, UInt16 channelId)
        {
            this.rdp = rdp;
            this.channelId = channelId;
            this.serverAudioFormats = new List<AudioFormat>();
        }

        /// <summary>
        /// One format record: 18 bytes of little-endian fields followed by cbSize extra bytes,
        /// written back in the same order it was read so a parsed format can be echoed to the
        /// server.
        /// </summary>
        class AudioFormat
        {
            UInt16 wFormatTag;
            UInt16 nChannels;
            UInt32 nSamplesPerSec;
            UInt32 nAvgBytesPerSec;
            UInt16 nBlockAlign;
            UInt16 wBitsPerSample;
            UInt16 cbSize; //sound size in bytes
            byte[] data;

            public UInt16 FormatTag { get { return this.wFormatTag; } set { this.wFormatTag = value; } }
            public UInt16 Channels { get { return this.nChannels; } set { this.nChannels = value; } }
            public UInt32 SamplesPerSec { get { return this.nSamplesPerSec; } set { this.nSamplesPerSec = value; } }
            public UInt16 BitsPerSample { get { return this.wBitsPerSample; } set { this.wBitsPerSample = value; } }

            /// <summary>
            /// Reads 2+2+4+4+2+2+2 = 18 bytes, then cbSize extra bytes; when cbSize is 0 no extra
            /// bytes are consumed and data stays null.
            /// </summary>
            public static AudioFormat FromStream(MemoryStream ms)
            {
                AudioFormat af = new AudioFormat();

                af.wFormatTag = LittleEndian.ReadUInt16(ms);
                af.nChannels = LittleEndian.ReadUInt16(ms);
                af.nSamplesPerSec = LittleEndian.ReadUInt32(ms);
                af.nAvgBytesPerSec = LittleEndian.ReadUInt32(ms);
                af.nBlockAlign = LittleEndian.ReadUInt16(ms);
                af.wBitsPerSample = LittleEndian.ReadUInt16(ms);
                af.cbSize = LittleEndian.ReadUInt16(ms);

                if (af.cbSize > 0)
                {
                    af.data = new byte[af.cbSize];
                    ms.Read(af.data, 0, af.data.Length);
                }

                return af;
            }

            /// <summary>
            /// Writes the fields in the order FromStream read them; extra bytes are written only
            /// when cbSize is nonzero, which matches the null data of a zero-size format.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                LittleEndian.WriteUInt16((UInt16)wFormatTag, ms);
                LittleEndian.WriteUInt16((UInt16)nChannels, ms);
                LittleEndian.WriteUInt32((UInt32)nSamplesPerSec, ms);
                LittleEndian.WriteUInt32((UInt32)nAvgBytesPerSec, ms);
                LittleEndian.WriteUInt16((UInt16)nBlockAlign, ms);
                LittleEndian.WriteUInt16((UInt16)wBitsPerSample, ms);
                LittleEndian.WriteUInt16((UInt16)cbSize, ms);
                
                if (cbSize > 0)
                    ms.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Sound block split across two messages: the header and first four data bytes come from
        /// the wave-info body, and the remaining bytes come from the next wave message.
        /// </summary>
        class WavePacket
        {
            UInt16 wTimeStamp;
            UInt16 wFormatNo;
            byte cBlockNo; //CHAR
            byte[] pad; //3
            byte[] data; //sound size in bytes

            public UInt16 WTimeStamp { get { return this.wTimeStamp; } set { this.wTimeStamp = value; } }
            public UInt16 WFormatNo { get { return this.wFormatNo; } set { this.wFormatNo = value; } }
            public byte CBlockNo { get { return this.cBlockNo; } set { this.cBlockNo = value; } }
            public byte[] Data { get { return this.data; } set { this.data = value; } }

            /// <summary>
            /// bodySize counts 8 header bytes (timestamp, format number, block number, 3 pad bytes)
            /// plus all sound bytes, so data gets bodySize - 8 bytes. For example, a body of 1032
            /// gives 1024 data bytes, of which only the first 4 are read here. The caller rejects
            /// bodies under 12 so the array can hold those 4 bytes.
            /// </summary>
            public static WavePacket FromStream(MemoryStream ms, UInt16 bodySize)
            {
                WavePacket wp = new WavePacket();

                wp.wTimeStamp = LittleEndian.ReadUInt16(ms);
                wp.wFormatNo = LittleEndian.ReadUInt16(ms);
                wp.cBlockNo = (byte)ms.ReadByte();
                wp.pad = new byte[3];
                ms.Read(wp.pad, 0, wp.pad.Length);

                wp.data = new byte[bodySize - 8]; //remove the pad
                ms.Read(wp.data, 0, 4); //only read the rest
                
                return wp;
            }

            /// <summary>
            /// Fills data from index 4 onward with the next bytes of ms; for 1024 data bytes this
            /// asks for 1020.
            /// </summary>
            public void ReadRest(MemoryStream ms)
            {
                ms.Read(data, 4, data.Length - 4); //do rest
            }
        }

        /// <summary>
        /// The header layout depends on the type. A type-0 message has its type byte followed by 3
        /// pad bytes and no length. Every other type has a reserved byte and a 16-bit little-endian
        /// body size, so BodySize stays 0 for type 0. Unknown types throw MissingMemberException.
        /// </summary>
        public void Process(VirtualChannelPDU pdu)
        {
            MemoryStream ms = pdu.PduMemoryStream;

            byte MsgType = (byte)ms.ReadByte();
            UInt16 BodySize = 0;

            if (MsgType == 0)
            {
                byte[] pad = new byte[3];
                ms.Read(pad, 0, pad.Length);
            }
            else
            {
                // Skips the reserved byte that sits before the body size.
                ms.ReadByte();
                BodySize = LittleEndian.ReadUInt16(ms);
            }
            
            switch (MsgType)
            {
                case 0:
                    ProcessWavePDU(ms);
                    break;
                case 2:
                    ProcessWaveInfoPDU(ms, BodySize);
                    break;
                case 3:
                    ProcessVolumePDU(ms);
                    break;
                case 1:
                    ProcessClosePDU(ms);
                    break;
                case 6:
                    ProcessTrainingPDU(ms);
                    break;
                case 7:
                    ProcessServerAudioFormatsAndVersion(ms);
                    break;
                default:
                    throw new System.MissingMemberException();
            }

            // Reads and discards any bytes the handler left unread, so the stream is at its end
            // when Process returns.
            if (ms.Position != ms.Length)
            {
                byte[] restofit = new byte[ms.Length - ms.Position];
                ms.Read(restofit, 0, restofit.Length);
            }
        }

        /// <summary>
        /// Server Audio Formats and Version
        /// msgType = 7
        /// </summary>
        private void ProcessServerAudioFormatsAndVersion(MemoryStream ms)
        {
            // Fixed 20-byte prefix: flags, volume, pitch, port, format count, last confirmed
            // block, version and a pad byte. Only the format count is used.
            UInt32 dwFlags = LittleEndian.ReadUInt32(ms);
            UInt32 dwVolume = LittleEndian.ReadUInt32(ms);
            UInt32 dwPitch = LittleEndian.ReadUInt32(ms);
            UInt16 wDGramPort = LittleEndian.ReadUInt16(ms);
            UInt16 wNumberOfFormats = LittleEndian.ReadUInt16(ms);
            byte cLastBlockConfirmed = (byte)ms.ReadByte();
            UInt16 wVersion = LittleEndian.ReadUInt16(ms);
            byte bPad = (byte)ms.ReadByte();

            // Reads exactly wNumberOfFormats records, each 18 bytes plus its extra bytes, then
            // replies immediately with the client's own list.
            for (; wNumberOfFormats > 0; wNumberOfFormats--)
            {
                serverAudioFormats.Add(AudioFormat.FromStream(ms));
            }

            SendClientAudioFormatsAndVersion();
        }

        /// <summary>
        /// Writes the 4-byte header that every outgoing message starts with: type, a zero byte,
        /// then the body length in little-endian.
        /// </summary>
        void WriteSharedHeader(MemoryStream ms, byte type, UInt16 bodySize)
        {
            ms.WriteByte(type);
            ms.WriteByte(0); //reserved
            LittleEndian.WriteUInt16(bodySize, ms);
        }

        /// <summary>
        /// ToArray copies the whole buffer whatever its Position, so callers can send right after
        /// writing.
        /// </summary>
        void SendVirtualChannelPDU(MemoryStream ms)
        {
            byte[] SntBytes = ms.ToArray();
            rdp.SendVirtualChannelPDU(SntBytes, channelId);
        }

        /// <summary>
        /// Client sends 0x07 with supported audio formats.
        /// Here we send PCM support. Also the only one.
        /// </summary>
        private void SendClientAudioFormatsAndVersion()
        {
            // The body mirrors the server's prefix: flags, volume, pitch, port, format count, a
            // zero byte, version 5, a pad byte, then the chosen format record.
            MemoryStream bodyms = new MemoryStream();

            LittleEndian.WriteUInt32(3, bodyms); //alive | volume
            LittleEndian.WriteUInt32(0xFFFFFFFF, bodyms); //max volume
            LittleEndian.WriteUInt32(0, bodyms);
            LittleEndian.WriteUInt16(0, bodyms);
            // Keeps at most one format, the first with tag 1, so the count written next is 0 or 1.
            var sndForClient = serverAudioFormats.Where(af => af.FormatTag == 1).Take(1).ToList();
            LittleEndian.WriteUInt16((UInt16)sndForClient.Count(), bodyms);
            bodyms.WriteByte(0);
            LittleEndian.WriteUInt16(5, bodyms); //5 for PCM
            bodyms.WriteByte(0);

            // With an empty list nothing is serialized and clientSupportedAudioFormat is not
            // assigned.
            foreach (AudioFormat af in sndForClient)
            {
                if (af.FormatTag == 1)
                {
                    af.Serialize(bodyms);
                    clientSupportedAudioFormat = af;
                    break;
                }
            }

            byte[] body = bodyms.ToArray();

            MemoryStream ms = new MemoryStream();

            // For one format with no extra bytes the body is 20 + 18 = 38 bytes.
            WriteSharedHeader(ms, 7, (UInt16)body.Length);
            ms.Write(body, 0, (int)body.Length);

            SendVirtualChannelPDU(ms);
        }

        /// <summary>
        /// wPackSize counts the 4 bytes of timestamp and size themselves, so only wPackSize - 4
        /// further bytes are read and discarded; with a size of 4 or less nothing more is read.
        /// </summary>
        private void ProcessTrainingPDU(MemoryStream ms)
        {
            trainingTimeStamp = LittleEndian.ReadUInt16(ms);
            trainingPackSize = LittleEndian.ReadUInt16(ms);

            UInt16 bytesToRead = trainingPackSize;
            if (bytesToRead > 4)
            {
                bytesToRead -= 4; //wTimeStamp & wPackSize already read

                byte[] trainingData = new byte[bytesToRead];
                ms.Read(trainingData, 0, (int)bytesToRead);
            }

            SendTrainingConfirm();
        }

        /// <summary>
        /// Body is 4 bytes: the stored timestamp and the stored pack size.
        /// </summary>
        private void SendTrainingConfirm()
        {
            MemoryStream ms = new MemoryStream();

            WriteSharedHeader(ms, 6, 4);
            LittleEndian.WriteUInt16(trainingTimeStamp, ms);
            LittleEndian.WriteUInt16(trainingPackSize, ms);

            SendVirtualChannelPDU(ms);
        }

        /// <summary>
        /// Clearing currentWavePacket on a short body makes the following wave message be ignored
        /// instead of being paired with an older header.
        /// </summary>
        private void ProcessWaveInfoPDU(MemoryStream ms, UInt16 bodySize)
        {
            //header fields (8 bytes) plus the first 4 bytes of sound data
            if (bodySize < 12)
            {
                currentWavePacket = null;
                return;
            }

            currentWavePacket = WavePacket.FromStream(ms, bodySize);
        }

        /// <summary>
        /// The format fields passed on come from clientSupportedAudioFormat; the packet's own
        /// format number is not consulted.
        /// </summary>
        private void ProcessWavePDU(MemoryStream ms)
        {
            if (currentWavePacket == null || clientSupportedAudioFormat == null)
                return;

            currentWavePacket.ReadRest(ms);

            //send confirm first to prevent progressive lag
            SendWaveConfirmPDU();
            
            ReachbackAudioUpdateArgs args = new ReachbackAudioUpdateArgs()
            {
                wFormatTag = clientSupportedAudioFormat.FormatTag,
                nChannels = clientSupportedAudioFormat.Channels,
                nSamplesPerSec = clientSupportedAudioFormat.SamplesPerSec,
                wBitsPerSample = clientSupportedAudioFormat.BitsPerSample,
                data = currentWavePacket.Data
            };

            rdp.ProcessUpdateSound(args);
        }

        /// <summary>
        /// Called only from ProcessWavePDU after its null check. The body is 4 bytes: the wave
        /// timestamp, its block number and a zero pad byte.
        /// </summary>
        private void SendWaveConfirmPDU()
        {
            MemoryStream ms = new MemoryStream();

            WriteSharedHeader(ms, 5, 4);
            LittleEndian.WriteUInt16(currentWavePacket.WTimeStamp, ms);
            ms.WriteByte(currentWavePacket.CBlockNo);
            ms.WriteByte(0);

            SendVirtualChannelPDU(ms);
        }

        /// <summary>
        /// Close PDU
        /// No body, just header.
        /// </summary>
        private void ProcessClosePDU(MemoryStream ms)
        {
            // Nothing is read or reset; currentWavePacket and the negotiated format are kept.
            return;
        }

        /// <summary>
        /// Volume PDU
        /// dwVolume
        /// </summary>
        private void ProcessVolumePDU(MemoryStream ms)
        {
            // Reads the 4-byte volume so the stream advances; the value is not used.
            UInt32 dwVolume = LittleEndian.ReadUInt32(ms);
        }

    }
}
