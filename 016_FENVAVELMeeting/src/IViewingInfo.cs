namespace FENVAVEL.Meeting
{
    /// <summary>
    /// Marker for what a viewer needs to reach a presenter's stream; compared with Equals.
    /// </summary>
    public interface IViewingInfo
    {
    }
}
