/*
 * Raises an event carrying the remote host when an invitation arrives.
 */
using System;

namespace FENVAVEL.Meeting
{
    public interface IInvitationAcceptor
    {
        event Action<IRemoteHostInfo> InvitedToMeeting;
    }
}
