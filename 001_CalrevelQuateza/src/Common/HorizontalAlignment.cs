namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// where a key frame sits horizontally in its slot
    /// </summary>
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }
}
