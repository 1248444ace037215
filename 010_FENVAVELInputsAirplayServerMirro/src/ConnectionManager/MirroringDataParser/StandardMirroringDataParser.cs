/*
 * Converts raw codec and mirror payloads into byte streams where each unit is preceded by
 * StartCode instead of by its length field. Both public parsers walk the input with one position
 * index that the Read helpers and CopySomeSourceData advance in place, so each read must follow
 * the previous one in order. Any exception during parsing is logged and turned into empty output
 * rather than passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.MirroringDataParser
{
    public class StandardMirroringDataParser : IMirroringDataParser
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(StandardMirroringDataParser));
        private static readonly byte[] StartCode = {0, 0, 0, 1};

        /// <summary>
        /// Expects type byte 1, skips to offset 6, then copies one SPS block and a counted list of
        /// PPS blocks, each prefixed by a big-endian 16-bit length. Example: bytes 6-7 = 00 0A copy
        /// the 10 bytes at 8..17; byte 18 = 1 means one PPS whose length sits at 19-20. Output is
        /// StartCode+SPS followed by StartCode+PPS.
        /// </summary>
        public CodecData ParseRawCodecData(RawCodecData rawData)
        {
            try
            {
                var data = rawData.RawData;
                // Any other type byte gives empty codec data without throwing; an empty array
                // throws here and ends up in the catch instead.
                if (data[0] !=1)
                {
                    Console.WriteLine("Given incorrect rawCodecData type: '{0:X2}'", data[0]);
                    return EmptyCodecData();
                }

                var frameBuffer = new MemoryStream();

                var pos = 6; // skip type(1 byte) + length (2 byte) + padding & flags (3 byte)
                var spsLen = ReadUshort(ref pos, data);
                CopyStartCode(frameBuffer);
                CopySomeSourceData(data, frameBuffer, ref pos, spsLen);

                var ppsCount = ReadByte(ref pos, data);
                for (var i = 0; i < ppsCount; i++)
                {
                    var ppsLen = ReadUshort(ref pos, data);
                    CopyStartCode(frameBuffer);
                    CopySomeSourceData(data, frameBuffer, ref pos, ppsLen);
                }
                return new CodecData(frameBuffer.ToArray());
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error trying to parse raw codec data: {0}", GetByteString(rawData));
                return EmptyCodecData();
            }
        }

        private static CodecData EmptyCodecData()
        {
            return new CodecData(new byte[0]);
        }

        /// <summary>
        /// Splits the data into units, each prefixed by a 4-byte big-endian length, and writes them
        /// out with StartCode prefixes, keeping the timestamp. Example: 00 00 00 03 AA BB CC 00 00
        /// gives StartCode AA BB CC, and the two trailing bytes are too few for a length, so they
        /// are dropped.
        /// </summary>
        public MirrorData ParseRawMirrorData(RawMirrorData rawMirrorData)
        {
            try
            {
                var data = rawMirrorData.RawData;
                var frameBuffer = new MemoryStream();

                var pos = 0;
                while (HasRemainingBytes(pos, data, 4))
                {
                    var length = ReadInt(ref pos, data);
                    // A unit whose declared length runs past the end stops parsing; units already
                    // copied are still returned.
                    if (!HasRemainingBytes(pos, data, length))
                    {
                        break;
                    }
                    CopyStartCode(frameBuffer);
                    CopySomeSourceData(data, frameBuffer, ref pos, length);
                }
                return new MirrorData(frameBuffer.ToArray(), rawMirrorData.TimestampMs);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error tying to parse raw mirror data: {0}");
                return new MirrorData(new byte[0], 0);
            }
        }

        private static void CopyStartCode(Stream frameBuffer)
        {
            frameBuffer.Write(StartCode, 0, StartCode.Length);
        }

        private static void CopySomeSourceData(byte[] sourceData, Stream targetStream, ref int position, int length)
        {
            targetStream.Write(sourceData, position, length);
            position += length;
        }

        /// <summary>
        /// Big-endian: bytes 0x01, 0x2C give 0x012C = 300.
        /// </summary>
        private static ushort ReadUshort(ref int position, IReadOnlyList<byte> data)
        {
            byte byte1 = data[position++];
            uint byte2 = data[position++];
            return (ushort) (byte1 << 8 | byte2);
        }

        /// <summary>
        /// Big-endian like ReadUshort: 00 00 01 00 gives 256.
        /// </summary>
        private static int ReadInt(ref int position, IReadOnlyList<byte> data)
        {
            byte byte1 = data[position++];
            int byte2 = data[position++];
            int byte3 = data[position++];
            int byte4 = data[position++];
            return byte1 << 24 | byte2 << 16 | byte3 << 8 | byte4;
        }

        private static byte ReadByte(ref int position, IReadOnlyList<byte> data)
        {
            return data[position++];
        }

        /// <summary>
        /// True when at least needed bytes remain after position, e.g. Count 7, position 4, needed
        /// 3.
        /// </summary>
        private static bool HasRemainingBytes( int position, IReadOnlyCollection<byte> data, int needed)
        {
            return (data.Count - position >= needed);
        }

        /// <summary>
        /// Formats every byte as two-digit hex, e.g. "0x01, 0x64", for the warning log.
        /// </summary>
        private static string GetByteString(RawCodecData rawData)
        {
            return string.Join(", ", rawData.RawData.Select(b => string.Format("0x{0:X2}", b)));
        }
    }
}
