namespace Calrevel.Common
{
    /// <summary>
    /// Image aspect ratio of an EDID standard timing (bits 7-6 of its second byte).
    /// </summary>
    public enum EdidAspectRatio
    {
        AR_16x10,
        AR_4x3,
        AR_5x4,
        AR_16x9,
    }
}
