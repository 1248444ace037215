/*
 * Adds a nested sharing-state machine to a membership state. The constructor builds the first
 * sharing state with this object as its context. Entering enters the sharing state and then calls
 * the subclass hook. Exiting exits the sharing state and then calls the other hook. The sealed
 * overrides keep that order, so subclasses can add behaviour only through the hooks.
 */
using System;

namespace FENVAVEL.Meeting.MembershipState
{
    public class SharingStateMembershipStateBase : MembershipStateBase
    {
        public ISharingState CurrentSharingState { get; set; }

        public SharingStateMembershipStateBase(IMembershipStateContext membershipStateContext, StateDependencies stateDependencies, Func<ISharingStateContext, ISharingState> makeSharingState) : base(membershipStateContext, stateDependencies)
        {
            // The factory receives this object while the derived constructor has not run yet, so
            // it must not depend on derived fields.
            CurrentSharingState = makeSharingState(this);
            Log.Debug("Starting in SharingState {0}", CurrentSharingState);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", base.ToString(), CurrentSharingState);
        }

        public override WhiteboardSharingState WhiteboardState
        {
            get { return CurrentSharingState.WhiteboardState; }
        }

        public sealed override void ViewerConnected(IRemoteViewerInfo remoteViewerInfo)
        {
            CurrentSharingState.ViewerConnected(remoteViewerInfo);
        }

        public override sealed void SetSharingState(ISharingState nextState)
        {
            Log.Debug("Moving from {0} to {1}", CurrentSharingState, nextState);
            // Roles are compared before any exit or enter, using the raw sharing-state roles. The
            // notification goes out first, and then the old state exits and the new one enters.
            if (CurrentSharingState.GetMeetingRole() != nextState.GetMeetingRole())
            {
                OnMeetingRoleChanged(nextState.GetMeetingRole());
            }
            CurrentSharingState.ExitingState();
            CurrentSharingState = nextState;
            CurrentSharingState.EnteredState();
        }

        protected virtual void OnMeetingRoleChanged(MeetingRole newMeetingRole)
        {
            MembershipStateContext.OnMeetingRoleChanged(newMeetingRole);
        }

        public sealed override void EnteredState()
        {
            CurrentSharingState.EnteredState();
            OnEnteredSharingStateMembershipState();
        }

        protected virtual void OnEnteredSharingStateMembershipState()
        {
        }

        protected sealed override void DoExitingState()
        {
            CurrentSharingState.ExitingState();
            DoDoExitingState();
        }

        protected virtual void DoDoExitingState()
        {
        }
    }
}
