using System;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// The bitmap decompression this client offers in its bitmap capability set: the interleaved RLE
    /// codec at 8, 15, 16 and 24 bits per pixel ([MS-RDPBCGR] 2.2.9.1.1.3.1.2.4) and the RDP 6.0
    /// planar codec at 32 ([MS-RDPEGDI] 2.2.2.5.1). The compressed-data header, where an update has
    /// one, is read off by the update's parser. The result has the layout of an uncompressed bitmap
    /// (bottom-up rows, each padded to 4 bytes), as RdpFrameBuffer.PaintBitmap reads it.
    /// </summary>
    public static class RdpBitmapCodec
    {
        /// <summary>
        /// Decompresses a bitmap of width x height pixels, or returns null for a stream it cannot
        /// read: an unknown order, a truncated stream, or a planar stream with colour loss or chroma
        /// subsampling (the bitmap capability set's drawingFlags allow neither).
        /// </summary>
        public static byte[] Decompress(byte[] data, int width, int height, int bpp)
        {
            int bytesPerPixel = (bpp + 7) / 8;
            int rowDelta = width * bytesPerPixel;
            byte[] pixels = new byte[rowDelta * height];
            try
            {
                if (!(bpp == 32 ? Planar(data, width, height, pixels) : Interleaved(data, pixels, rowDelta, bytesPerPixel, (1u << bpp) - 1)))
                {
                    return null;
                }
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            int rowBytes = (rowDelta + 3) & ~3;
            if (rowBytes == rowDelta)
            {
                return pixels;
            }
            byte[] padded = new byte[rowBytes * height];
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(pixels, y * rowDelta, padded, y * rowBytes, rowDelta);
            }
            return padded;
        }

        /// <summary>
        /// Interleaved RLE: a stream of orders, each a header (code and run length), an optional
        /// longer length and the order's pixels. Background, foreground and foreground/background
        /// orders build on the line above (on the first line, on black).
        /// </summary>
        private static bool Interleaved(byte[] src, byte[] dest, int rowDelta, int bpp, uint white)
        {
            int s = 0, d = 0;
            uint fg = white;
            bool firstLine = true, insertFg = false;
            // One pixel: the one above (black on the first line) XOR the given value.
            Action<uint> above = xor =>
            {
                Write(dest, d, bpp, (firstLine ? 0 : Read(dest, d - rowDelta, bpp)) ^ xor);
                d += bpp;
            };
            while (s < src.Length)
            {
                if (firstLine && d >= rowDelta)
                {
                    firstLine = false;
                    insertFg = false;
                }
                int header = src[s++];
                // Regular orders have a 3-bit code and a 5-bit length, lite ones (0xC0-0xEF) a
                // 4-bit code and length, extended ones (0xF0-0xFF) the whole byte and a 2-byte
                // length. A zero length is followed by a byte holding the length less 32 (regular)
                // or 16 (lite); for a foreground/background image the header counts eights of
                // pixels and the byte holds the length less one.
                int code = header >= 0xF0 ? header : header >= 0xC0 ? header >> 4 : header >> 5;
                int lengthMask = header >= 0xC0 ? 0x0F : 0x1F, length = header & lengthMask;
                bool fgBgImage = code == 2 || code == 0xD;
                if (code == 0xF9 || code == 0xFA)
                {
                    length = 8;
                }
                else if (code == 0xFD || code == 0xFE)
                {
                    length = 1;
                }
                else if (code >= 0xF0)
                {
                    length = src[s] | (src[s + 1] << 8);
                    s += 2;
                }
                else if (length == 0)
                {
                    length = src[s++] + (fgBgImage ? 1 : lengthMask + 1);
                }
                else if (fgBgImage)
                {
                    length *= 8;
                }
                if (code == 0 || code == 0xF0)
                {
                    // Background run: a run straight after another starts with a foreground pixel.
                    for (int i = 0; i < length; i++)
                    {
                        above(insertFg && i == 0 ? fg : 0);
                    }
                    insertFg = true;
                    continue;
                }
                insertFg = false;
                if (code == 0xC || code == 0xF6 || code == 0xD || code == 0xF7)
                {
                    // The set-foreground forms carry the new foreground colour first.
                    fg = Read(src, s, bpp);
                    s += bpp;
                }
                switch (code)
                {
                    case 1: case 0xF1: case 0xC: case 0xF6:
                        for (int i = 0; i < length; i++)
                        {
                            above(fg);
                        }
                        break;
                    case 2: case 0xF2: case 0xD: case 0xF7:
                    case 0xF9: case 0xFA:
                        // Foreground/background: one bit a pixel, low bit first; the special
                        // orders use the fixed masks 0x03 and 0x05.
                        for (int i = 0; i < length; i++)
                        {
                            int bits = code == 0xF9 ? 0x03 : code == 0xFA ? 0x05 : src[s + i / 8];
                            above(((bits >> (i % 8)) & 1) != 0 ? fg : 0);
                        }
                        if (code != 0xF9 && code != 0xFA)
                        {
                            s += (length + 7) / 8;
                        }
                        break;
                    case 3: case 0xF3: case 0xE: case 0xF8: case 0xFD: case 0xFE:
                        // Colour run, dithered run (two pixels alternating), white and black.
                        bool dithered = code == 0xE || code == 0xF8;
                        uint a = code == 0xFD ? white : code == 0xFE ? 0 : Read(src, s, bpp);
                        uint b = dithered ? Read(src, s + bpp, bpp) : a;
                        s += code >= 0xFD ? 0 : dithered ? 2 * bpp : bpp;
                        for (int i = 0; i < (dithered ? 2 * length : length); i++, d += bpp)
                        {
                            Write(dest, d, bpp, i % 2 == 0 ? a : b);
                        }
                        break;
                    case 4: case 0xF4:
                        // Colour image: the pixels as they are.
                        Buffer.BlockCopy(src, s, dest, d, length * bpp);
                        s += length * bpp;
                        d += length * bpp;
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Planar: a format header, then the alpha (unless NA), red, green and blue planes, each
        /// raw or run-length coded line by line, where lines after the first hold deltas to the line
        /// above. The framebuffer ignores alpha, so a skipped alpha plane is left at zero.
        /// </summary>
        private static bool Planar(byte[] src, int width, int height, byte[] dest)
        {
            int header = src[0];
            if ((header & 0x0F) != 0)
            {
                return false;
            }
            bool rle = (header & 0x10) != 0;
            int s = 1;
            for (int plane = (header & 0x20) != 0 ? 1 : 0; plane < 4; plane++)
            {
                // Pixels are stored blue, green, red, alpha.
                int offset = plane == 0 ? 3 : 3 - plane;
                for (int y = 0; y < height; y++)
                {
                    // A run repeats the last raw value of its line (zero before the first).
                    int x = 0, value = 0;
                    while (x < width)
                    {
                        int raw = 1, run = 0;
                        if (rle)
                        {
                            int control = src[s++];
                            raw = control >> 4;
                            run = control & 0x0F;
                            if (run == 1 || run == 2)
                            {
                                run = run * 16 + raw;
                                raw = 0;
                            }
                            if (raw + run == 0)
                            {
                                return false;
                            }
                        }
                        for (int i = 0; i < raw + run; i++, x++)
                        {
                            if (i < raw)
                            {
                                value = src[s++];
                            }
                            int p = ((y * width) + x) * 4 + offset;
                            // A delta is coded as twice its size, minus one when negative.
                            int delta = (value & 1) != 0 ? -(value >> 1) - 1 : value >> 1;
                            dest[p] = (byte)(y == 0 || !rle ? value : dest[p - width * 4] + delta);
                        }
                    }
                }
            }
            return true;
        }

        private static uint Read(byte[] data, int offset, int bytesPerPixel)
        {
            uint value = 0;
            for (int i = bytesPerPixel - 1; i >= 0; i--)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        private static void Write(byte[] data, int offset, int bytesPerPixel, uint value)
        {
            for (int i = 0; i < bytesPerPixel; i++)
            {
                data[offset + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
