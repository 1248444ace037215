namespace FENVAVEL.Meeting
{
    /// <summary>
    /// Marker for what describes our own stream while we present.
    /// </summary>
    public interface IPresentingInfo
    {
    }
}
