/*
 * Holds the codec bytes raised by MirroringCodec, which come before the h.264 MirrorData chunks.
 */
using System;
namespace FENVAVEL.Inputs.Airplay
{
    public class CodecData
    {
        public byte[] Data { get; private set; }

        public CodecData(byte[] data)
        {
            Data = data;
        }

        public override string ToString()
        {
            return String.Format("Codec Data, Length: {0}", Data.Length);
        }
    }
}
