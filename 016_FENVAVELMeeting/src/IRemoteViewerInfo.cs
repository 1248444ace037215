namespace FENVAVEL.Meeting
{
    /// <summary>
    /// Marker for what identifies a remote viewer connecting to us; the transport implements it.
    /// </summary>
    public interface IRemoteViewerInfo
    {
    }
}
