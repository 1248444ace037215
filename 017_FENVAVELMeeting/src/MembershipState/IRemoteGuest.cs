/*
 * A guest in a meeting we host. Its events report leaving, stopping presenting, presenting
 * requests, invitation answers, viewing status and disconnects. Its methods push roster updates,
 * removal, a presenter to view and presenting requests.
 */
using System;

namespace FENVAVEL.Meeting.MembershipState
{
    public interface IRemoteGuest
    {
        event Action LeftMeeting;
        event Action StoppedPresenting;
        event Action<IViewingInfo, Action<PresentingRequestResponse>> RequestedToStartPresenting;
        event Action<InvitationResponse> RespondedToInviteRequest;
        event Action<ViewingStatus> ViewingStatusUpdated;
        event Action Disconnected;

        void StartRaisingEvents();
        void RemoveFromMeeting(EndMeetingReason meetingRemovalReason);
        void RosterUpdated(MeetingRoster updatedMeetingRoster);
        void ViewIxrinix(IViewingInfo newPresenter);
        void RequestToGuestToStartPresenting(Action<PresentingRequestResponse, IViewingInfo> response);
    }
}
