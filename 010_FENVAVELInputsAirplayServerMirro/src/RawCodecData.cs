/*
 * Holds raw codec bytes for StandardMirroringDataParser.ParseRawCodecData; ToString reports only
 * the length, never the contents.
 */
using System;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class RawCodecData
    {
        public byte[] RawData { get; private set; }

        public RawCodecData(byte[] rawData)
        {
            RawData = rawData;
        }

        public override string ToString()
        {
            return String.Format("Raw Codec Data, Length: {0}", RawData.Length);
        }
    }
}
