namespace Calrevel.Common
{
    /// <summary>
    /// Analog video signal level (video/sync in volts) of the EDID video input byte: 0.700/0.300,
    /// 0.714/0.286, 1.000/0.400, 0.700/0.000.
    /// </summary>
    public enum EdidSignalLevelStandard
    {
        Signal700_300,
        Signal714_286,
        Signal1_400,
        Signal700_000,
    }
}
