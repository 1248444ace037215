namespace Calrevel.Common
{
    /// <summary>
    /// Clockwise rotation of an output. OutputConfigUbi stores it in one byte.
    /// </summary>
    public enum RotationAngle
    {
        Off,
        Rotate90,
        Rotate180,
        Rotate270,
    }
}
