namespace Calrevel.Common
{
    /// <summary>
    /// Sync polarity as an EDID detailed timing stores it (one bit, set means positive).
    /// </summary>
    public enum EdidPolarity
    {
        Negative,
        Positive,
    }
}
