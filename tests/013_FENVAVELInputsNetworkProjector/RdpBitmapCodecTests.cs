using System.Linq;
using FENVAVEL.Inputs.NetworkProjector;
using Xunit;

namespace Tests.NetworkProjector
{
    public class RdpBitmapCodecTests
    {
        [Fact]
        public void InterleavedRleStreamDecodesToItsPixels()
        {
            // A 4 x 3 bitmap at 16 bits per pixel, its first line first.
            byte[] rle =
            {
                0x82, 0x34, 0x12, 0x78, 0x56,   // colour image (copy) of 2 pixels
                0x62, 0xCD, 0xAB,               // colour run of 2
                0x02, 0x02,                     // two fills (background runs) from the line above;
                                                // the second starts with a foreground (white) pixel
                0xD0, 0x03, 0xFF, 0x00, 0x05    // set foreground 0x00FF, fg/bg image of 4, mask 0101
            };
            ushort[] expected =
            {
                0x1234, 0x5678, 0xABCD, 0xABCD,
                0x1234, 0x5678, 0xABCD ^ 0xFFFF, 0xABCD,
                0x1234 ^ 0x00FF, 0x5678, 0xABCD ^ 0xFFFF ^ 0x00FF, 0xABCD
            };
            byte[] pixels = RdpBitmapCodec.Decompress(rle, 4, 3, 16);
            Assert.Equal(expected.SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }), pixels);

            // A 5 x 2 bitmap at 24 bits per pixel: on the first line the orders build on black.
            rle = new byte[]
            {
                0x01, 0x01,                         // two background runs of 1: black, then the foreground (white)
                0xD0, 0x02, 0x11, 0x22, 0x33, 0x05, // set foreground 0x332211, fg/bg image of 3, mask 101
                0x05                                // background run of 5: the line above
            };
            byte[] line = { 0, 0, 0, 0xFF, 0xFF, 0xFF, 0x11, 0x22, 0x33, 0, 0, 0, 0x11, 0x22, 0x33, 0 };
            // Each row of 15 bytes is padded to 16.
            Assert.Equal(line.Concat(line), RdpBitmapCodec.Decompress(rle, 5, 2, 24));
        }
    }
}
