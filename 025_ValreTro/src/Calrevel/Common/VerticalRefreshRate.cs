namespace Calrevel.Common
{
    /// <summary>
    /// Vertical refresh rates an output timing can run at. Member names are parsed as text
    /// ("FR_59_94" is 59.94 Hz, see CoreOutputConfigBase.RefreshRateFriendlyName and
    /// OutputConfigFactorySortedList.canFrameLock), so they must keep the "FR_" form. The values
    /// are the rate codes written to the board (GetUbiValue) and fit in the one byte
    /// OutputConfig.Serialize stores; FR_48 carries code 12, the one GetUbiValue sends for it.
    /// </summary>
    public enum VerticalRefreshRate
    {
        FR_23_98 = 0,
        FR_24 = 1,
        FR_25 = 2,
        FR_29_97 = 3,
        FR_30 = 4,
        FR_48 = 12,
        FR_50 = 5,
        FR_59_94 = 6,
        FR_60 = 7,
        FR_96 = 8,
        FR_100 = 9,
        FR_119 = 10,
        FR_120 = 11,
    }
}
