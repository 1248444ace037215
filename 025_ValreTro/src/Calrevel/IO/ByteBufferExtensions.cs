using System;
using System.Text;

namespace Calrevel.IO
{
    /// <summary>
    /// Writes values into a byte buffer at an index and reads them back, advancing the index past
    /// each value. Numbers are little-endian; strings and byte arrays carry an int length before
    /// their bytes, -1 for null. Every Read mirrors the Write of the same value, so a reader must
    /// take the values in the order they were written. The buffer is never grown: writing or
    /// reading past its end throws IndexOutOfRangeException (or ArgumentException for a block
    /// copy).
    /// </summary>
    public static class ByteBufferExtensions
    {
        public static void WriteInt(this byte[] buffer, ref int startIndex, int value)
        {
            buffer[startIndex++] = (byte)value;
            buffer[startIndex++] = (byte)(value >> 8);
            buffer[startIndex++] = (byte)(value >> 16);
            buffer[startIndex++] = (byte)(value >> 24);
        }

        public static int ReadInt(this byte[] buffer, ref int startIndex)
        {
            int value = buffer[startIndex++];
            value |= buffer[startIndex++] << 8;
            value |= buffer[startIndex++] << 16;
            value |= buffer[startIndex++] << 24;
            return value;
        }

        public static void WriteFloat(this byte[] buffer, ref int startIndex, float value)
        {
            WriteBlock(buffer, ref startIndex, BitConverter.GetBytes(value));
        }

        public static float ReadFloat(this byte[] buffer, ref int startIndex)
        {
            return BitConverter.ToSingle(ReadBlock(buffer, ref startIndex, sizeof(float)), 0);
        }

        /// <summary>
        /// UTF-8 bytes after their count.
        /// </summary>
        public static void WriteString(this byte[] buffer, ref int startIndex, string value)
        {
            buffer.WriteBytes(ref startIndex, value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        public static string ReadString(this byte[] buffer, ref int startIndex)
        {
            byte[] bytes = buffer.ReadBytes(ref startIndex);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        public static void WriteBytes(this byte[] buffer, ref int startIndex, byte[] value)
        {
            if (value == null)
            {
                buffer.WriteInt(ref startIndex, -1);
                return;
            }
            buffer.WriteInt(ref startIndex, value.Length);
            WriteBlock(buffer, ref startIndex, value);
        }

        public static byte[] ReadBytes(this byte[] buffer, ref int startIndex)
        {
            int length = buffer.ReadInt(ref startIndex);
            if (length < 0)
            {
                return null;
            }
            return ReadBlock(buffer, ref startIndex, length);
        }

        /// <summary>
        /// X, Y, Width and Height as ints.
        /// </summary>
        public static void WriteRectangle(this byte[] buffer, ref int startIndex, System.Drawing.Rectangle value)
        {
            buffer.WriteInt(ref startIndex, value.X);
            buffer.WriteInt(ref startIndex, value.Y);
            buffer.WriteInt(ref startIndex, value.Width);
            buffer.WriteInt(ref startIndex, value.Height);
        }

        public static System.Drawing.Rectangle ReadRectangle(this byte[] buffer, ref int startIndex)
        {
            int x = buffer.ReadInt(ref startIndex);
            int y = buffer.ReadInt(ref startIndex);
            int width = buffer.ReadInt(ref startIndex);
            int height = buffer.ReadInt(ref startIndex);
            return new System.Drawing.Rectangle(x, y, width, height);
        }

        /// <summary>
        /// X and Y as ints; ReadPoint2 reads it back.
        /// </summary>
        public static void WritePoint(this byte[] buffer, ref int startIndex, System.Drawing.Point value)
        {
            buffer.WriteInt(ref startIndex, value.X);
            buffer.WriteInt(ref startIndex, value.Y);
        }

        public static System.Drawing.Point ReadPoint2(this byte[] buffer, ref int startIndex)
        {
            int x = buffer.ReadInt(ref startIndex);
            int y = buffer.ReadInt(ref startIndex);
            return new System.Drawing.Point(x, y);
        }

        /// <summary>
        /// X, Y, Width and Height as doubles. Rect.Empty (negative infinite size) reads back as
        /// Rect.Empty.
        /// </summary>
        public static void WriteRect(this byte[] buffer, ref int startIndex, System.Windows.Rect value)
        {
            WriteDouble(buffer, ref startIndex, value.X);
            WriteDouble(buffer, ref startIndex, value.Y);
            WriteDouble(buffer, ref startIndex, value.Width);
            WriteDouble(buffer, ref startIndex, value.Height);
        }

        public static System.Windows.Rect ReadRect(this byte[] buffer, ref int startIndex)
        {
            double x = ReadDouble(buffer, ref startIndex);
            double y = ReadDouble(buffer, ref startIndex);
            double width = ReadDouble(buffer, ref startIndex);
            double height = ReadDouble(buffer, ref startIndex);
            if (width < 0 || height < 0)
            {
                return System.Windows.Rect.Empty;
            }
            return new System.Windows.Rect(x, y, width, height);
        }

        private static void WriteDouble(byte[] buffer, ref int startIndex, double value)
        {
            WriteBlock(buffer, ref startIndex, BitConverter.GetBytes(value));
        }

        private static double ReadDouble(byte[] buffer, ref int startIndex)
        {
            return BitConverter.ToDouble(ReadBlock(buffer, ref startIndex, sizeof(double)), 0);
        }

        /// <summary>
        /// BitConverter gives the machine's byte order; the ones this runs on are little-endian.
        /// </summary>
        private static void WriteBlock(byte[] buffer, ref int startIndex, byte[] bytes)
        {
            Array.Copy(bytes, 0, buffer, startIndex, bytes.Length);
            startIndex += bytes.Length;
        }

        private static byte[] ReadBlock(byte[] buffer, ref int startIndex, int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(buffer, startIndex, bytes, 0, count);
            startIndex += count;
            return bytes;
        }
    }
}
