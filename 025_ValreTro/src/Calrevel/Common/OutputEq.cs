namespace Calrevel.Common
{
    /// <summary>
    /// Equalisation pulses around the vertical sync of an output timing.
    /// </summary>
    public enum OutputEq
    {
        OFF,
        FullLine,
    }
}
