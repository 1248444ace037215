namespace Calrevel
{
    /// <summary>
    /// Polarity of a detected or generated sync signal. It sits in the root namespace because both
    /// Calrevel.Common (CommonExtensions.ToEdidPolarity) and Calrevel.IO.Packets.Ubi
    /// (UbiStatusPacket) use it without importing each other's namespace.
    /// </summary>
    public enum SyncPolarity
    {
        Negative,
        Positive,
    }
}
