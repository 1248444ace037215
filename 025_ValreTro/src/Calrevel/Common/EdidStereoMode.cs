namespace Calrevel.Common
{
    /// <summary>
    /// Stereo viewing support of an EDID detailed timing (bits 6, 5 and 0 of its flags byte).
    /// </summary>
    public enum EdidStereoMode
    {
        Off,
        FieldSequential_RightImageOn1,
        FieldSequential_LeftImageOn1,
        Interleaved2Way_RightImageOnEvenLines,
        Interleaved2Way_LeftImageOnEvenLines,
        Interleaved4Way,
        SideBySideInterleaved,
    }
}
