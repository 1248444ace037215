namespace Calrevel.Common
{
    /// <summary>
    /// Kind of an EDID monitor descriptor, read from its tag byte (0xFA-0xFF named, 0x11-0xF9
    /// undefined, 0x00-0x10 manufacturer defined).
    /// </summary>
    public enum EdidDataTagtype
    {
        SerialNumber,
        ASCII,
        RangeLimits,
        Name,
        ColorPoint,
        StandardTimings,
        Undefined,
        Custom,
    }
}
