namespace Calrevel.Common
{
    /// <summary>
    /// Field rate of the video input an output may be frame locked to
    /// (OutputConfigFactorySortedList.CanFrameLock).
    /// </summary>
    public enum FieldRate
    {
        FR_Undefined,
        FR_23_98,
        FR_24,
        FR_25,
        FR_29_97,
        FR_30,
        FR_48,
        NTSC,
        PAL,
    }
}
