using System;
using System.Windows.Input;

namespace Calrevel.Quateza.ServiceMode
{
    /// <summary>
    /// The text a key types: letters (lower case), digits from the main row or the number pad,
    /// space, minus and period; any other key types nothing.
    /// </summary>
    internal static class KeyFormatter
    {
        public static string GetString(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
                return ((char)('a' + (key - Key.A))).ToString();
            if (key >= Key.D0 && key <= Key.D9)
                return ((char)('0' + (key - Key.D0))).ToString();
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return ((char)('0' + (key - Key.NumPad0))).ToString();

            switch (key)
            {
                case Key.Space:
                    return " ";
                case Key.OemMinus:
                case Key.Subtract:
                    return "-";
                case Key.OemPeriod:
                case Key.Decimal:
                    return ".";
                default:
                    return String.Empty;
            }
        }
    }
}
