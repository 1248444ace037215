/*
 * Callbacks a membership state uses to replace itself and to report to its owner. The invitation
 * and presenting-request members take a response delegate, so the answer is given through that
 * delegate rather than as a return value.
 */
using System;

namespace FENVAVEL.Meeting
{
    public interface IMembershipStateContext
    {
        /// <summary>
        /// Called by a state to swap in the next state.
        /// </summary>
        void SetMembershipState(IMembershipState nextState);

        void OnHostInvitedUsToMeeting(IRemoteHostInfo remoteHostInfo, Action<InvitationResponse> response);
        void OnHostRequestedUsToStartPresenting(IRemoteHostInfo remoteHostInfo, Action<PresentingRequestResponse> response);
        void OnGuestRequestedToStartPresenting(IMeetingMember guestRequestingToPresent, Action<PresentingRequestResponse> response);

        void OnPresentingStarting(IPresentingInfo presentingInfo);
        void OnViewingStarting(IViewingInfo viewingInfo);
        void OnMeetingEnded(EndMeetingReason endMeetingReason);
        void OnWhiteboardChanged(WhiteboardSharingState args);
        void OnAnnotationChanged(AnnotationSharingState annotationSharingState);
        void OnMeetingRoleChanged(MeetingRole meetingRole);
        void OnMeetingRosterUpdated(MeetingRoster updatedMeetingRoster);
        void OnMeetingIdle();
        void OnFatalError();
    }
}
