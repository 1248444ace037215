using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValreTro.SystemCore.CommandProcessor
{
    /// <summary>
    /// Escaping for the external control protocol. A command is one line whose arguments are split
    /// on spaces, and a reply is its parameters joined by spaces and ended by " >", so every
    /// argument and reply parameter travels encoded:
    /// <list type="bullet">
    /// <item>'%', '>' and every character outside printable ASCII ('!' to '~', so also space, CR, LF,
    /// tab and any non-ASCII character) become '%' and two upper-case hex digits for each byte of
    /// the character's UTF-8 form: "Input A" is "Input%20A", '>' is "%3E", '%' is "%25", 'é' is
    /// "%C3%A9";</item>
    /// <item>every other character stays as it is;</item>
    /// <item>a null value is <see cref="EncodedNullValue"/>, which no encoded string can be, since
    /// every '%' of an encoded string is followed by two hex digits.</item>
    /// </list>
    /// Decoding reverses this: each run of "%XX" is read back as UTF-8 bytes, a '%' not followed by
    /// two hex digits stays as it is, and <see cref="EncodedNullValue"/> becomes null.
    /// </summary>
    public static class UbiSpecialCharacterEncoding
    {
        public const string EncodedNullValue = "%NULL";

        public static string EncodeString(string value)
        {
            if (value == null)
            {
                return EncodedNullValue;
            }

            var sb = new StringBuilder(value.Length);
            foreach (var b in Encoding.UTF8.GetBytes(value))
            {
                if (b > ' ' && b < 0x7F && b != '%' && b != '>')
                {
                    sb.Append((char) b);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }

            return sb.ToString();
        }

        public static string DecodeString(string value)
        {
            if (value == null || value == EncodedNullValue)
            {
                return null;
            }

            var sb = new StringBuilder(value.Length);
            var escapedBytes = new List<byte>();
            for (var i = 0; i < value.Length; i++)
            {
                byte b;
                if (value[i] == '%' && i + 2 < value.Length
                    && byte.TryParse(value.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b))
                {
                    escapedBytes.Add(b);
                    i += 2;
                    continue;
                }

                AppendEscapedBytes(sb, escapedBytes);
                sb.Append(value[i]);
            }

            AppendEscapedBytes(sb, escapedBytes);
            return sb.ToString();
        }

        private static void AppendEscapedBytes(StringBuilder sb, List<byte> escapedBytes)
        {
            if (escapedBytes.Count == 0)
            {
                return;
            }

            sb.Append(Encoding.UTF8.GetString(escapedBytes.ToArray()));
            escapedBytes.Clear();
        }
    }
}
