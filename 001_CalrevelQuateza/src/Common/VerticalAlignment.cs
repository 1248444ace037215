namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// where a key frame sits vertically in its slot
    /// </summary>
    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }
}
