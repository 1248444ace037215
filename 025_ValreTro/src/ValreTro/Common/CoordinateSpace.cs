namespace ValreTro.Common
{
    /// <summary>
    /// Units of a cursor position: pixels (AbsoluteCoordinate) or -1 to 1 with 0 at the centre
    /// (RelativeCoordinate), see CursorState.UpdateFrom.
    /// </summary>
    public enum CoordinateSpace
    {
        AbsoluteCoordinate,
        RelativeCoordinate,
    }
}
