using FENVAVEL.AddressBook;
using Fix.RemoteSite;

namespace Fix.Jalvera.Quateza.Common.Meetings
{
    /// <summary>
    /// Same numbers as FENVAVEL.Meeting.MeetingRole (None, Host, Presenter, Guest, Temp), since
    /// roles travel as numbers in JSON; default(MeetingRole) is None. The other names are what
    /// the touch UI, the external API and the server read and set for these roles.
    /// </summary>
    public enum MeetingRole
    {
        None, Host, Presenter, Guest, Temp,
        NotInMeeting = None, RequestedPresenter = Presenter, Viewer = Guest
    }
    

    public enum ViewingStatus
    {
        Connecting, Connected, NotConnected, Accepted, Rejected
    }
}
