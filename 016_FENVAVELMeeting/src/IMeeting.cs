/*
 * Contract for a meeting session: events report invitations, presenting requests, role and roster
 * changes, whiteboard and annotation changes, and the meeting's end, while methods start the
 * meeting, change its roster or presenter, and end it. The query methods return nothing and hand
 * their result to the supplied callback. An event whose arguments include an Action of a response
 * type lets its handler answer the host or guest by invoking that action with the chosen response.
 */
using System;
using System.Collections.Generic;

namespace FENVAVEL.Meeting
{
    public interface IMeeting
    {
        event Action<IRemoteHostInfo, Action<InvitationResponse>> HostInvitedUsToMeeting;
        event Action<IRemoteHostInfo, Action<PresentingRequestResponse>> HostRequestedUsToPresent;

        event Action<IMeetingMember, Action<PresentingRequestResponse>> GuestRequestedToPresent;

        event Action<MeetingRole> MeetingRoleUpdated;
        event Action<MeetingRoster> MeetingRosterUpdated;

        event Action<IPresentingInfo> PresentingStarting;
        event Action<IViewingInfo> ViewingStarting;
        event Action<WhiteboardSharingState> WhiteboardChanged;
        event Action<AnnotationSharingState> AnnotationChanged;

        event Action<EndMeetingReason> MeetingEnded;
        event Action MeetingIdle;

        void GetMeetingRole(Action<MeetingRole> callback);
        void GetWhiteboardState(Action<WhiteboardSharingState> callback);
        void GetMeetingRoster(Action<MeetingRoster> callback);

        void StartMeeting(MeetingRoster meetingRoster);
        void UpdateRoster(IEnumerable<IMeetingMember> added, IEnumerable<IMeetingMember> removed);

        void ChangePresenter(IMeetingMember newPresenter);
        void StopPresenting();
        void RequestToHostToStartPresenting();
        void EndMeeting();

        void ViewingStatusUpdated(ViewingStatus viewingStatus);
    }
}
