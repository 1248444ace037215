using FENVAVEL.AddressBook;
using Fix.RemoteSite;

namespace Fix.Jalvera.Quateza.Common.Meetings
{
    /// <summary>
    /// None is last, so default(MeetingRole) is Host, not None.
    /// </summary>
    public enum MeetingRole { Host, Presenter, Guest, None }
    

    public enum ViewingStatus
    {
        Connecting, Connected, NotConnected
    }
}
