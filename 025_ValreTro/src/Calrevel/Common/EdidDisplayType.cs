namespace Calrevel.Common
{
    /// <summary>
    /// Display colour type of an EDID feature-support byte (bits 4-3).
    /// </summary>
    public enum EdidDisplayType
    {
        Monochrome,
        Color_RGB,
        Color_NonRGB,
        Undefined,
    }
}
