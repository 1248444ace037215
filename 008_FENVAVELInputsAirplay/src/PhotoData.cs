/*
 * Holds the raw bytes of one image, raised by the PhotoShow and SlideshowShow events of
 * IConnection.
 */
using System;
namespace FENVAVEL.Inputs.Airplay
{
    public class PhotoData
    {
        public byte[] Data { get; private set; }
        public PhotoData(byte[] data)
        {
            Data = data;
        }

        public override string ToString()
        {
            return String.Format("Photo Data, Size: {0}", Data.Length);
        }
    }
}
