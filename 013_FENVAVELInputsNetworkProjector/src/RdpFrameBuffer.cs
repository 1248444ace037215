using System;
using System.Runtime.InteropServices;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// The session's screen as 32-bit BGRA pixels in a pinned buffer, so frames can point at it.
    /// It paints uncompressed bitmaps at 8, 15, 16, 24 and 32 bits per pixel (compressed ones once
    /// RdpBitmapCodec has decompressed them), solid fills, black/white/inverting blits and
    /// screen-to-screen copies. RDPProtocol counts the raster operations it cannot paint.
    /// </summary>
    internal class RdpFrameBuffer : IDisposable
    {
        private readonly byte[] pixels;
        private GCHandle handle;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Stride { get { return Width * 4; } }
        public IntPtr Pointer { get { return handle.AddrOfPinnedObject(); } }

        public RdpFrameBuffer(int width, int height)
        {
            Width = width;
            Height = height;
            pixels = new byte[width * height * 4];
            for (int i = 3; i < pixels.Length; i += 4)
            {
                pixels[i] = 0xFF;
            }
            handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        }

        /// <summary>
        /// Paints an uncompressed bitmap (bottom-up rows, each padded to 4 bytes) of width x height
        /// pixels into the destination rectangle left..right, top..bottom (inclusive).
        /// </summary>
        public void PaintBitmap(int left, int top, int right, int bottom, int width, int height, int bpp, byte[] data, uint[] palette)
        {
            PaintBitmap(left, top, right - left + 1, bottom - top + 1, 0, 0, width, height, bpp, data, palette, null);
        }

        /// <summary>
        /// Paints the part of an uncompressed bitmap that starts at srcX, srcY (counted from its top
        /// left) into the rectangle at left, top.
        /// </summary>
        public void PaintBitmap(int left, int top, int cx, int cy, int srcX, int srcY, int width, int height, int bpp, byte[] data, uint[] palette, Clip clip)
        {
            int bytesPerPixel = (bpp + 7) / 8;
            int rowBytes = (width * bytesPerPixel + 3) & ~3;
            ForEach(left, top, cx, cy, clip, (x, y) =>
            {
                int sx = srcX + (x - left);
                int sy = srcY + (y - top);
                if (sx < 0 || sy < 0 || sx >= width || sy >= height)
                {
                    return;
                }
                int s = (height - 1 - sy) * rowBytes + sx * bytesPerPixel;
                if (s + bytesPerPixel > data.Length)
                {
                    return;
                }
                uint pixel;
                switch (bytesPerPixel)
                {
                    case 1: pixel = data[s]; break;
                    case 2: pixel = (uint)(data[s] | (data[s + 1] << 8)); break;
                    default: pixel = (uint)(data[s] | (data[s + 1] << 8) | (data[s + 2] << 16)); break;
                }
                SetPixel(x, y, ToBgr(pixel, bpp, palette, false));
            });
        }

        /// <summary>
        /// Fills a rectangle with an order colour (for 24/32 bpp the order colour holds red in the
        /// low byte).
        /// </summary>
        public void Fill(int left, int top, int width, int height, uint color, int bpp, uint[] palette, Clip clip)
        {
            uint bgr = ToBgr(color, bpp, palette, true);
            ForEach(left, top, width, height, clip, (x, y) => SetPixel(x, y, bgr));
        }

        public void Invert(int left, int top, int width, int height, Clip clip)
        {
            ForEach(left, top, width, height, clip, (x, y) =>
            {
                int p = (y * Width + x) * 4;
                pixels[p] ^= 0xFF;
                pixels[p + 1] ^= 0xFF;
                pixels[p + 2] ^= 0xFF;
            });
        }

        /// <summary>
        /// Copies a screen rectangle (source srcX, srcY) to left, top; overlapping areas copy as if
        /// through a temporary buffer.
        /// </summary>
        public void Copy(int srcX, int srcY, int left, int top, int width, int height, Clip clip)
        {
            int x0, y0, x1, y1;
            Bounds(left, top, width, height, clip, out x0, out y0, out x1, out y1);
            // The source rectangle must lie on the screen as well.
            x0 = Math.Max(x0, left - srcX);
            y0 = Math.Max(y0, top - srcY);
            x1 = Math.Min(x1, left + (Width - 1 - srcX));
            y1 = Math.Min(y1, top + (Height - 1 - srcY));
            if (x1 < x0 || y1 < y0)
            {
                return;
            }
            int count = (x1 - x0 + 1) * 4;
            // Rows are copied away from the overlap, so a row is read before it is overwritten;
            // within a row BlockCopy moves overlapping bytes correctly.
            bool downwards = srcY < top;
            for (int i = 0; i <= y1 - y0; i++)
            {
                int y = downwards ? y1 - i : y0 + i;
                int sy = srcY + (y - top);
                int sx = srcX + (x0 - left);
                Buffer.BlockCopy(pixels, (sy * Width + sx) * 4, pixels, (y * Width + x0) * 4, count);
            }
        }

        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }

        /// <summary>
        /// The inclusive bounds an order is clipped to, or null for the whole screen.
        /// </summary>
        internal class Clip
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// The inclusive bounds of the rectangle cut to the screen and to the clip.
        /// </summary>
        private void Bounds(int left, int top, int width, int height, Clip clip, out int x0, out int y0, out int x1, out int y1)
        {
            x0 = Math.Max(left, 0);
            y0 = Math.Max(top, 0);
            x1 = Math.Min(left + width - 1, Width - 1);
            y1 = Math.Min(top + height - 1, Height - 1);
            if (clip != null)
            {
                x0 = Math.Max(x0, clip.Left);
                y0 = Math.Max(y0, clip.Top);
                x1 = Math.Min(x1, clip.Right);
                y1 = Math.Min(y1, clip.Bottom);
            }
        }

        private void ForEach(int left, int top, int width, int height, Clip clip, Action<int, int> paint)
        {
            int x0, y0, x1, y1;
            Bounds(left, top, width, height, clip, out x0, out y0, out x1, out y1);
            for (int y = y0; y <= y1; y++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    paint(x, y);
                }
            }
        }

        private void SetPixel(int x, int y, uint bgr)
        {
            int p = (y * Width + x) * 4;
            pixels[p] = (byte)bgr;
            pixels[p + 1] = (byte)(bgr >> 8);
            pixels[p + 2] = (byte)(bgr >> 16);
        }

        /// <summary>
        /// Converts a pixel value to 0x00RRGGBB. Bitmap pixels at 24/32 bpp are blue-first; order
        /// colours are red-first.
        /// </summary>
        private static uint ToBgr(uint value, int bpp, uint[] palette, bool redFirst)
        {
            switch (bpp)
            {
                case 8:
                    return palette != null ? palette[value & 0xFF] : (value & 0xFF) * 0x010101;
                case 15:
                    return Rgb((value >> 10) & 0x1F, (value >> 5) & 0x1F, value & 0x1F, 5, 5, 5);
                case 16:
                    return Rgb((value >> 11) & 0x1F, (value >> 5) & 0x3F, value & 0x1F, 5, 6, 5);
                default:
                    if (redFirst)
                    {
                        return ((value & 0xFF) << 16) | (value & 0xFF00) | ((value >> 16) & 0xFF);
                    }
                    return value & 0xFFFFFF;
            }
        }

        private static uint Rgb(uint r, uint g, uint b, int rBits, int gBits, int bBits)
        {
            r = (r << (8 - rBits)) | (r >> (2 * rBits - 8));
            g = (g << (8 - gBits)) | (g >> (2 * gBits - 8));
            b = (b << (8 - bBits)) | (b >> (2 * bBits - 8));
            return (r << 16) | (g << 8) | b;
        }
    }
}
