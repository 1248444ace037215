namespace FENVAVEL.Meeting
{
    /// <summary>
    /// Marker for what identifies a remote host that invites us or asks us to rejoin; the transport implements it.
    /// </summary>
    public interface IRemoteHostInfo
    {
    }
}
