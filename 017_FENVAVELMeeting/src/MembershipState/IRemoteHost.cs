/*
 * The host of a meeting we joined. Its events carry removal, roster updates, a new presenter to
 * view, presenting requests and disconnects. Its methods answer invitations, ask to present, stop
 * presenting, leave and report viewing status.
 */
using System;

namespace FENVAVEL.Meeting.MembershipState
{
    public interface IRemoteHost
    {
        event Action<EndMeetingReason> RemovedFromMeeting;
        event Action<Action<PresentingRequestResponse, IViewingInfo>> HostRequestsUsToStartPresenting;
        event Action<MeetingRoster> MeetingRosterUpdated;
        event Action<IViewingInfo> StartViewingNewPresenter;
        event Action Disconnected;

        void StartRaisingEvents();
        void RespondToMeetingRequest(InvitationResponse response);
        void RequestToHostForUsToStartPresenting(IViewingInfo viewingInfo, Action<PresentingRequestResponse> response);
        void StopPresenting();
        void LeavingMeeting();
        void ViewingStatusUpdated(ViewingStatus viewingStatus);
    }
}
