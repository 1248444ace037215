namespace Calrevel.IO
{
    /// <summary>
    /// Buffer Read/Write of a WPF colour, apart from ByteBufferExtensions so that the other
    /// readers and writers load without PresentationCore.
    /// </summary>
    public static class ColorByteBufferExtensions
    {
        /// <summary>
        /// A, R, G and B, one byte each.
        /// </summary>
        public static void WriteColor(this byte[] buffer, ref int startIndex, System.Windows.Media.Color value)
        {
            buffer[startIndex++] = value.A;
            buffer[startIndex++] = value.R;
            buffer[startIndex++] = value.G;
            buffer[startIndex++] = value.B;
        }

        public static System.Windows.Media.Color ReadColor(this byte[] buffer, ref int startIndex)
        {
            byte a = buffer[startIndex++];
            byte r = buffer[startIndex++];
            byte g = buffer[startIndex++];
            byte b = buffer[startIndex++];
            return System.Windows.Media.Color.FromArgb(a, r, g, b);
        }
    }
}
