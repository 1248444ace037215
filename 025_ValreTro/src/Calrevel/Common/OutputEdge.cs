namespace Calrevel.Common
{
    /// <summary>
    /// A side of an output, as used for edge blending (BlendData).
    /// </summary>
    public enum OutputEdge
    {
        Top,
        Bottom,
        Left,
        Right,
    }
}
