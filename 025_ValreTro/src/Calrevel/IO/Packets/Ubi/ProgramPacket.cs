/*
 * Provides byte-size helpers for pixel formats and a program packet that splits a 32-bit start
 * address across two data words. The width-and-height overload handles four formats itself and
 * hands any other format to the pixel-count overload. That overload covers five named formats and
 * gives every other format 3 bytes per pixel. All sizes are int products, computed in C#'s default
 * unchecked context.
 */
using System;
using FENVAVEL.Inputs;

namespace Calrevel.IO.Packets.Ubi
{
    public static class Extensions
    {
        public static int GetByteCount(this UbiPixelFormat format, int width, int height)
        {
            if (format == UbiPixelFormat.NV12)
            {
                // NV12 takes 1.5 bytes per pixel with integer division. For example, 1920x1080
                // gives 2073600 + 1036800 = 3110400, and an odd count of 3 pixels gives 3 + 1 = 4.
                return (width * height) + ((width * height) / 2);
            }
            if ((format == UbiPixelFormat.BGR888) || (format == UbiPixelFormat.RGB888))
            {
                return (width * height) * 3;
            }
            else if ((format == UbiPixelFormat.RGBA8888) || (format == UbiPixelFormat.BGRA8888))
            {
                return (width * height) * 4;
            }
            else
            {
                // Formats not listed use the per-pixel count.
                return GetByteCount(format, width * height);
            }
        }

        /// <summary>
        /// Counts for a single pixel. The NV12 and JR420 half-byte rounds down, so both give 1, not
        /// 1.5.
        /// </summary>
        public static int GetByteCount(this UbiPixelFormat format)
        {
            return GetByteCount(format, 1);
        }

        public static int GetByteCount(this UbiPixelFormat format, int numPixels)
        {
            switch (format)
            {
                case UbiPixelFormat.RGBA8888:
                case UbiPixelFormat.BGRA8888:
                    return numPixels * 4;

                case UbiPixelFormat.BGR888:
                case UbiPixelFormat.RGB888:
                    return numPixels * 3;

                case UbiPixelFormat.NV12:
                case UbiPixelFormat.JR420:
                    return numPixels + (numPixels / 2);
            }
            // Formats not listed count as 3 bytes per pixel here, as in the width and height
            // overload.
            return numPixels * 3;
        }
    }

    [Serializable]
    public class ProgramPacket : DataIOPacket
    {
        /// <summary>
        /// The high 16 bits go to RowAddr and the low 16 bits to StartColAddr. For example,
        /// 0x00012345 stores RowAddr 0x0001 and StartColAddr 0x2345. A RowAddr of 0x8000 or more
        /// reads back as a negative int.
        /// </summary>
        public int StartAddress
        {
            get { return StartColAddr | (RowAddr << 16); } 
            set
            {
                StartColAddr = (ushort)value;
                RowAddr = (ushort)(value >> 16);
            }
        }
    }
}
