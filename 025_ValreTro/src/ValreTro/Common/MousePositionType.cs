namespace ValreTro.Common
{
    /// <summary>
    /// Whether a cursor position replaces the current one (Absolute) or moves it by that much
    /// (Relative), see CursorState.UpdateFrom.
    /// </summary>
    public enum MousePositionType
    {
        Absolute,
        Relative,
    }
}
