/*
 * Contract for one state of the meeting-membership state machine: roster changes, presenting
 * requests, connecting viewers, invitations, rejoins and meeting end are all routed to whichever
 * state is current, and EnteredState and ExitingState mark when a state becomes or stops being
 * current.
 */
using System.Collections.Generic;

namespace FENVAVEL.Meeting
{
    public interface IMembershipState
    {
        void UpdateMeetingRoster(IEnumerable<IMeetingMember> added, IEnumerable<IMeetingMember> removed);
        MeetingRoster GetMeetingRoster();
        void ViewerConnected(IRemoteViewerInfo remoteViewerInfo);
        void RequestMemberToStartPresenting(IMeetingMember newPresenter);
        void RequestToHostToStartPresenting();
        void StopPresenting();
        void EndMeeting();
        WhiteboardSharingState WhiteboardState { get; }
        void ViewingStatusUpdated(ViewingStatus viewingStatus);
        void StartMeeting(MeetingRoster meetingRoster);
        void InvitedToMeeting(IRemoteHostInfo remoteHost);
        void RejoinMeeting(IRemoteHostInfo remoteHostInfo);
        MeetingRole GetMeetingRole();

        void ExitingState();

        void EnteredState();
    }
}
