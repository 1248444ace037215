/*
 * Helpers that render a byte array as a text hex dump, append such a dump to a fixed file, and
 * read a requested byte count from a NetworkStream in a loop until the buffer is filled or the
 * stream stops returning data.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector
{
    public class Utils
    {
        /// <summary>
        /// Appends one dump per call, creating the file when it is missing; StreamWriter throws if
        /// the folder does not exist.
        /// </summary>
        public static void WriteHexToFile(byte[] bytes)
        {
            using (StreamWriter sw = new StreamWriter(@"C:\temp\hexdump.txt", true))
            {
                sw.WriteLine(HexDump(bytes, 16));
            }
        }

        /// <summary>
        /// Each line holds 8 hex digits of offset, 3 spaces, bytesPerLine hex pairs with an extra
        /// space after every 8, 2 spaces, then one character per byte. With 16 bytes per line that
        /// is 11 + 48 + 1 + 2 = 62 columns before the 16 characters and the newline. A null array
        /// returns "&lt;null&gt;", and an empty one returns an empty string.
        /// </summary>
        public static string HexDump(byte[] bytes, int bytesPerLine = 16)
        {
            if (bytes == null) return "<null>";

            int bytesLength = bytes.Length;

            char[] HexChars = "0123456789abcdef".ToCharArray();

            int firstHexColumn =
                  8                   // 8 characters for the address
                + 3;                  // 3 spaces

            int firstCharColumn = firstHexColumn
                + bytesPerLine * 3       // - 2 digit for the hexadecimal value and 1 space
                + (bytesPerLine - 1) / 8 // - 1 extra space every 8 characters from the 9th
                + 2;                  // 2 spaces 

            int lineLength = firstCharColumn
                + bytesPerLine           // - characters to show the ascii value
                + Environment.NewLine.Length; // Carriage return and line feed (should normally be 2)

            // One line buffer is reused for every row, so positions past the data on the last row
            // are blanked and bytes from the previous row do not show.
            char[] line = (new String(' ', lineLength - 2) + Environment.NewLine).ToCharArray();
            int expectedLines = (bytesLength + bytesPerLine - 1) / bytesPerLine;
            StringBuilder result = new StringBuilder(expectedLines * lineLength);

            for (int i = 0; i < bytesLength; i += bytesPerLine)
            {
                line[0] = HexChars[(i >> 28) & 0xF];
                line[1] = HexChars[(i >> 24) & 0xF];
                line[2] = HexChars[(i >> 20) & 0xF];
                line[3] = HexChars[(i >> 16) & 0xF];
                line[4] = HexChars[(i >> 12) & 0xF];
                line[5] = HexChars[(i >> 8) & 0xF];
                line[6] = HexChars[(i >> 4) & 0xF];
                line[7] = HexChars[(i >> 0) & 0xF];

                int hexColumn = firstHexColumn;
                int charColumn = firstCharColumn;

                for (int j = 0; j < bytesPerLine; j++)
                {
                    if (j > 0 && (j & 7) == 0) hexColumn++;
                    if (i + j >= bytesLength)
                    {
                        line[hexColumn] = ' ';
                        line[hexColumn + 1] = ' ';
                        line[charColumn] = ' ';
                    }
                    else
                    {
                        byte b = bytes[i + j];
                        line[hexColumn] = HexChars[(b >> 4) & 0xF];
                        line[hexColumn + 1] = HexChars[b & 0xF];
                        // Bytes below 32 show as a middle dot; every other byte is cast straight
                        // to char.
                        line[charColumn] = b < 32 ? '·' : (char)b;
                    }
                    hexColumn += 3;
                    charColumn++;
                }
                result.Append(line);
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the number of bytes read, which is less than totalBytes only when the stream
        /// returns 0 first. For example, asking for 32 and receiving 20 then 0 returns 20.
        /// </summary>
        public static int Read(byte[] b, int totalBytes, NetworkStream ns)
        {
            int totalRead = 0, readBytes = 0;
            do
            {
                readBytes = ns.Read(b, totalRead, totalBytes - totalRead);
                if (readBytes == 0)
                    return totalRead;
                totalRead += readBytes;
            } while (totalRead < totalBytes);

            return totalRead;
        }
    }
}
