namespace Calrevel.Common
{
    public static class VerticalRefreshRateExtensions
    {
        /// <summary>
        /// The rate in Hz that the member names: FR_59_94 is 59.94, FR_119 is twice 59.94.
        /// </summary>
        public static float ToFloat(this VerticalRefreshRate rate)
        {
            switch (rate)
            {
                case VerticalRefreshRate.FR_23_98: return 23.98f;
                case VerticalRefreshRate.FR_24: return 24f;
                case VerticalRefreshRate.FR_25: return 25f;
                case VerticalRefreshRate.FR_29_97: return 29.97f;
                case VerticalRefreshRate.FR_30: return 30f;
                case VerticalRefreshRate.FR_48: return 48f;
                case VerticalRefreshRate.FR_50: return 50f;
                case VerticalRefreshRate.FR_59_94: return 59.94f;
                case VerticalRefreshRate.FR_60: return 60f;
                case VerticalRefreshRate.FR_96: return 96f;
                case VerticalRefreshRate.FR_100: return 100f;
                case VerticalRefreshRate.FR_119: return 119.88f;
                case VerticalRefreshRate.FR_120: return 120f;
                default: throw new System.ArgumentException("Unknown refresh rate " + rate, "rate");
            }
        }
    }
}
