/*
 * Runs our side of a meeting hosted remotely, as a guest. It links an IRemoteHost to the nested
 * sharing states: host events are queued on Scheduler and then either change the roster, start
 * viewing or presenting, or move the context to NoMembershipState. Local requests are forwarded to
 * the host. The role always comes from the current sharing state, with None shown as Guest. The
 * host handlers are attached when the state is entered. The host is handed back to
 * RemoteHostFactory when the state exits.
 */
using System;
using FENVAVEL.Meeting.MembershipState.SharingState;

namespace FENVAVEL.Meeting.MembershipState
{
    /// <summary>
    /// State while we take part in a remote host's meeting as a guest. It starts in
    /// WaitingSharingState with an empty roster; the role is Guest unless the current sharing
    /// state has one (Presenter).
    /// </summary>
    public class GuestMembershipState : SharingStateMembershipStateBase
    {
        /// <summary>
        /// This state owns the connection to the remote host from construction until
        /// DoDoExitingState releases it.
        /// </summary>
        private readonly IRemoteHost _remoteHost;
        private MeetingRoster _currentMeetingRoster;

        public IRemoteHostInfo RemoteHostInfo { get; private set; }

        public GuestMembershipState(IMembershipStateContext membershipStateContext, StateDependencies stateDependencies, IRemoteHost remoteHost, IRemoteHostInfo remoteHostInfo) :
            base(membershipStateContext, stateDependencies, (c) => new WaitingSharingState(c, stateDependencies))
        {
            _remoteHost = remoteHost;
            RemoteHostInfo = remoteHostInfo;
            // Starts as an empty roster, not null, so GetMeetingRoster has a value to return
            // before the host sends its first roster.
            _currentMeetingRoster = new MeetingRoster(new IMeetingMember[0]);
        }

        protected override void OnEnteredSharingStateMembershipState()
        {
            // Every handler is attached before StartRaisingEvents, so the host cannot raise an
            // event that has no handler yet.
            _remoteHost.RemovedFromMeeting += RemoteHostOnRemovedFromMeeting;
            _remoteHost.HostRequestsUsToStartPresenting += RemoteHostOnHostRequestsUsToStartPresenting;
            _remoteHost.MeetingRosterUpdated += RemoteHostOnMeetingRosterUpdated;
            _remoteHost.StartViewingNewPresenter += RemoteHostOnStartViewingNewPresenter;
            _remoteHost.Disconnected += RemoteHostOnDisconnected;
            _remoteHost.StartRaisingEvents();
            // The invitation is accepted only after the handlers are attached and the host is
            // raising events, so replies that follow the acceptance are caught. The base
            // EnteredState calls this after it has entered the initial sharing state.
            _remoteHost.RespondToMeetingRequest(InvitationResponse.Accept);
        }

        protected override void DoDoExitingState()
        {
            // The base DoExitingState calls this after the sharing state has exited, so the host
            // is released last.
            StateDependencies.RemoteHostFactory.Release(_remoteHost);
        }

        public override MeetingRole GetMeetingRole()
        {
            MeetingRole role = CurrentSharingState.GetMeetingRole();
            // A sharing state that reports None yields Guest, and Presenter passes through
            // unchanged. GetMeetingRole therefore never returns None while this state is current.
            return role == MeetingRole.None ? MeetingRole.Guest : role;
        }

        protected override void OnMeetingRoleChanged(MeetingRole newMeetingRole)
        {
            // SetSharingState compares the raw roles of the sharing states. A move from Presenter
            // to a state that reports None is therefore reported to the context as Guest, which
            // matches what GetMeetingRole returns.
            base.OnMeetingRoleChanged(newMeetingRole == MeetingRole.None ? MeetingRole.Guest : newMeetingRole);
        }

        public override MeetingRoster GetMeetingRoster()
        {
            return _currentMeetingRoster;
        }

        public override void RequestToHostToStartPresenting()
        {
            // Sends our viewing info with the request. The host's answer arrives as a callback,
            // and the switch to presenting is queued on Scheduler instead of running on the
            // callback's thread.
            _remoteHost.RequestToHostForUsToStartPresenting(StateDependencies.ViewingInfoFactory.Make(), (response) =>
                                                                                                      Scheduler.Schedule(() =>
                                                                                                      {
                                                                                                          // Any answer other than Accept leaves the current
                                                                                                          // sharing state unchanged.
                                                                                                          if (response == PresentingRequestResponse.Accept)
                                                                                                          {
                                                                                                              CurrentSharingState.Present();
                                                                                                          }
                                                                                                      }));
        }

        public override void StopPresenting()
        {
            _remoteHost.StopPresenting();
        }

        public override void EndMeeting()
        {
            // The host is told we are leaving before the state changes, because that change exits
            // this state and releases the host.
            _remoteHost.LeavingMeeting();
            MoveToNoMembershipState(EndMeetingReason.Unknown);
        }

        public override void ViewingStatusUpdated(ViewingStatus viewingStatus)
        {
            _remoteHost.ViewingStatusUpdated(viewingStatus);
        }

        private void RemoteHostOnStartViewingNewPresenter(IViewingInfo viewingInfo)
        {
            // The sharing state is switched inside scheduled work, like every other host event, so
            // all state changes run through the same queue.
            Scheduler.Schedule(() => CurrentSharingState.View(viewingInfo));
        }

        private void RemoteHostOnMeetingRosterUpdated(MeetingRoster meetingRoster)
        {
            Scheduler.Schedule(() =>
            {
                // The roster field is replaced inside scheduled work, so GetMeetingRoster reads it
                // on the same queue that writes it.
                _currentMeetingRoster = meetingRoster;
                MembershipStateContext.OnMeetingRosterUpdated(meetingRoster);
            });
        }

        private void RemoteHostOnDisconnected()
        {
            // The host gives no reason on a disconnect, so the meeting ends with Unknown.
            Scheduler.Schedule(() => MoveToNoMembershipState(EndMeetingReason.Unknown));
        }

        private void RemoteHostOnHostRequestsUsToStartPresenting(Action<PresentingRequestResponse, IViewingInfo> presentingRequest)
        {
            // The host's request goes to the application through the context together with a
            // response callback. The application's answer is queued again before anything acts on
            // it.
            Scheduler.Schedule(() => MembershipStateContext.OnHostRequestedUsToStartPresenting(RemoteHostInfo, (response) =>
                                                                                            Scheduler.Schedule(() =>
                                                                                            {
                                                                                                // A declined request sends null viewing info to the
                                                                                                // host. Viewing info is made only on Accept.
                                                                                                IViewingInfo vi = null;
                                                                                                if (response == PresentingRequestResponse.Accept)
                                                                                                {
                                                                                                    vi = StateDependencies.ViewingInfoFactory.Make();
                                                                                                }
                                                                                                // The reply to the host is queued through RaiseEvent
                                                                                                // before this state switches to presenting.
                                                                                                Scheduler.RaiseEvent(() => presentingRequest(response, vi));

                                                                                                if (response == PresentingRequestResponse.Accept)
                                                                                                {
                                                                                                    CurrentSharingState.Present();
                                                                                                }
                                                                                            })));
        }

        private void RemoteHostOnRemovedFromMeeting(EndMeetingReason endMeetingReason)
        {
            // Unlike a disconnect, removal passes the host's own reason on to NoMembershipState.
            Scheduler.Schedule(() => MoveToNoMembershipState(endMeetingReason));
        }

        private void MoveToNoMembershipState(EndMeetingReason endMeetingReason)
        {
            // SetMembershipState on the context exits this state. That exit releases the remote
            // host.
            MembershipStateContext.SetMembershipState(new NoMembershipState(endMeetingReason, MembershipStateContext, StateDependencies));
        }
    }
}
