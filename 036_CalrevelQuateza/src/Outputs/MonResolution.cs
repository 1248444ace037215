/*
 * Holds a display mode as width, height, refresh frequency and bits per pixel, compares it with
 * given values at three levels of detail, and converts it to and from text, so ToString output can
 * be read back by Parse.
 */
using System;

namespace Calrevel.Quateza.Outputs
{
    /// <summary>
    /// MonResolution Class
    /// </summary>
    public class MonResolution
    {
        public MonResolution(ulong width, ulong height, ulong freq, ulong bpp)
        {
            Width = width;
            Height = height;
            Frequency = freq;
            BitsPerPixel = bpp;
        }

        public ulong Width { get; private set; }
        public ulong Height { get; private set; }
        public ulong Frequency { get; private set; }
        public ulong BitsPerPixel { get; private set; }


        /// <summary>
        /// Compares size only, ignoring frequency and bits per pixel.
        /// </summary>
        public bool IsSameRes(ulong w, ulong h)
        {
            return (Width == w) && (Height == h);
        }

        public bool IsSameRes(ulong w, ulong h, ulong freq)
        {
            return (Width == w) && (Height == h) && (Frequency == freq);
        }

        public bool IsSameRes(ulong w, ulong h, ulong freq, ulong bpp)
        {
            return (Width == w) && (Height == h) && (Frequency == freq) && (BitsPerPixel == bpp);
        }

        public override string ToString()
        {
            return string.Format("{0}x{1} {2}Hz {3}BPP", Width, Height, Frequency, BitsPerPixel);
        }

        /// <summary>
        /// Returns null for null or empty input; otherwise any field not found stays 0.
        /// </summary>
        public static MonResolution Parse(string resolutionString)
        {
            MonResolution res = null;

            if (!string.IsNullOrEmpty(resolutionString))
            {
                // Splitting on runs of non-digits turns "1920x1080 60Hz 32BPP" into 1920, 1080,
                // 60, 32 and an empty piece; a leading non-digit makes the first piece empty, so
                // each value lands one field later.
                string[] pieces = System.Text.RegularExpressions.Regex.Split(resolutionString, @"\D+");
                res = new MonResolution(0, 0, 0, 0);

                ulong x;
                if (pieces.Length >= 1)
                {
                    // A failed TryParse sets x to 0, so that field becomes 0.
                    ulong.TryParse(pieces[0], out x);
                    res.Width = x;
                }

                if (pieces.Length >= 2)
                {
                    ulong.TryParse(pieces[1], out x);
                    res.Height = x;
                }

                if (pieces.Length >= 3)
                {
                    ulong.TryParse(pieces[2], out x);
                    res.Frequency = x;
                }

                if (pieces.Length >= 4)
                {
                    ulong.TryParse(pieces[3], out x);
                    res.BitsPerPixel = x;
                }
            }

            return res;
        }
    }
}
