using Calrevel.Common.Mtf;

namespace Calrevel.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Determine if a given format is ICtCpP3 requiring DL to send it
        /// </summary>
        /// <param name="config"></param>
        /// <returns>True if DL is required to send, false if a standard HDMI signal</returns>
        public static bool IsDualLinkBandwidth(this VesaFormat config)
        {
            return IsDualLinkBandwidth(config.HTotal, config.VTotal, config.FrameRate, config.Interlaced);
        }

        /// <summary>
        /// Determine if a given format is ICtCpP3 requiring DL to send it
        /// </summary>
        /// <param name="hTotal"></param>
        /// <param name="vTotal"></param>
        /// <param name="verticalRefresh"></param>
        /// <param name="isInterlaced"></param>
        /// <returns>True if DL is required to send, false if a standard HDMI signal</returns>
        public static bool IsDualLinkBandwidth(int hTotal, int vTotal, float verticalRefresh, bool isInterlaced)
        {
            // The threshold is compared with the raw product of the totals and the refresh rate.
            // For example, 2200 x 1125 x 60 = 148.5e6, which stays below 165e6.
            return GetPixelClockInMhz(hTotal, vTotal, verticalRefresh, isInterlaced) > 165.0e6f;
        }

        public static float GetPixelClockInMhz(int hTotal, int vTotal, float verticalRefresh, bool isInterlaced)
        {
            // hTotal * vTotal is multiplied as int before the float refresh is applied.
            float pixelClock = (float)(hTotal * vTotal * verticalRefresh);

            if (isInterlaced)
            {
                // An interlaced format sends half its lines per field, so the clock is halved. For
                // example, 2200 x 1125 x 60 / 2 = 74.25e6.
                pixelClock = pixelClock / 2.0f;
            }
            return pixelClock;
        }

    }
}
