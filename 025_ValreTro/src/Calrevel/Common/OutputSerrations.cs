namespace Calrevel.Common
{
    /// <summary>
    /// Serration pulses in the vertical sync interval of an output timing.
    /// </summary>
    public enum OutputSerrations
    {
        OFF,
        FullLine,
    }
}
