using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    /// <summary>
    /// Decodes a shared photo (JPEG) into a 32-bit BGRA frame of the photo's size, on the calling
    /// thread. The pixels stay in unmanaged memory for as long as the frame object is alive.
    /// </summary>
    public class JpegUncompressedVideoFrameFactory : IUncompressedVideoFrameFactory
    {
        private const int BytesPerPixel = 4;

        private static readonly ConditionalWeakTable<UncompressedVideoFrame, PixelBuffer> PixelBuffers =
            new ConditionalWeakTable<UncompressedVideoFrame, PixelBuffer>();

        /// <summary>
        /// An image that cannot be decoded throws ArgumentException and gives no frame.
        /// </summary>
        public void MakeUncompressedVideoFrame(byte[] compressedImage, Action<UncompressedVideoFrame> callback)
        {
            callback(Decode(compressedImage));
        }

        private static UncompressedVideoFrame Decode(byte[] compressedImage)
        {
            using (var stream = new MemoryStream(compressedImage))
            using (var bitmap = new Bitmap(stream))
            {
                var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                BitmapData bits = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int stride = bitmap.Width * BytesPerPixel;
                    var buffer = new PixelBuffer(stride * bitmap.Height);
                    var row = new byte[stride];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, stride);
                        Marshal.Copy(row, 0, buffer.Pointer + y * stride, stride);
                    }

                    // Format32bppArgb lies in memory as B, G, R, A.
                    var frame = new UncompressedVideoFrame(buffer.Pointer, UbiPixelFormat.BGRA, stride, bitmap.Width, bitmap.Height);
                    PixelBuffers.Add(frame, buffer);
                    return frame;
                }
                finally
                {
                    bitmap.UnlockBits(bits);
                }
            }
        }

        /// <summary>
        /// Unmanaged pixel memory, freed when its frame has been collected.
        /// </summary>
        private sealed class PixelBuffer
        {
            public IntPtr Pointer { get; private set; }

            public PixelBuffer(int size)
            {
                Pointer = Marshal.AllocHGlobal(size);
            }

            ~PixelBuffer()
            {
                Marshal.FreeHGlobal(Pointer);
            }
        }
    }
}
