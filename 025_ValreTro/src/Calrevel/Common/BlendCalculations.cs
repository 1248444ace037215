namespace Calrevel.Common
{
    /// <summary>
    /// Curve used to ramp an edge blend. BlendData stores it in one byte.
    /// </summary>
    public enum BlendCalculations
    {
        Bezier,
        Gamma,
        Velocity,
    }
}
