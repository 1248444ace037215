namespace Calrevel.Common
{
    public static class CommonExtensions
    {
        /// <summary>
        /// Gets the VerticalRefreshRate's UbiComm value
        /// </summary>
        public static ushort GetUbiValue(this VerticalRefreshRate rate)
        {
            // FR_48 is sent as 12. Every other rate is sent as its enum value, truncated to 16
            // bits.
            return rate == VerticalRefreshRate.FR_48 ? (ushort)12 : (ushort)rate;
        }

        /// <summary>
        /// Converts a SyncPolarity type value to an EdidPolarity type.
        /// </summary>
        public static EdidPolarity ToEdidPolarity(this SyncPolarity polarity)
        {
            // Only Negative and Positive have an EDID counterpart. Any other value throws
            // ArgumentException.
            if (polarity == SyncPolarity.Negative)
            {
                return EdidPolarity.Negative;
            }
            else if (polarity == SyncPolarity.Positive)
            {
                return EdidPolarity.Positive;
            }
            else
            {
                throw new System.ArgumentException("Invalid polarity value specified", "polarity");
            }
        }
    }
}
