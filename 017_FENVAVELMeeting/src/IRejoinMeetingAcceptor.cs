/*
 * Raises an event carrying the remote host when a rejoin request arrives.
 */
using System;

namespace FENVAVEL.Meeting
{
    public interface IRejoinMeetingAcceptor
    {
        event Action<IRemoteHostInfo> RejoinMeeting;
    }
}
