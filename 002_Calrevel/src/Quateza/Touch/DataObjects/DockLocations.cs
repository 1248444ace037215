namespace Calrevel.Quateza.Touch.DataObjects
{
    /// <summary>
    /// The screen corner the menu is docked in, in the order the dock toggle steps through them.
    /// TopRight is the default, matching the info pane's start on the left.
    /// </summary>
    public enum DockLocations
    {
        TopRight,
        BottomRight,
        BottomLeft,
        TopLeft
    }
}
