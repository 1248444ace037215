/*
 * The state with no meeting: entering it reports the end reason to the context, and it waits for
 * an invitation, a rejoin or a request to start hosting. Each invitation is kept as a pending
 * remote host until the context answers it; an accepted one moves to the guest state and any other
 * answer is sent back before the host is released. Leaving the state rejects every invitation
 * still pending, and fallbacks for work the scheduler did not run reject as well, so each inviter
 * gets exactly one answer.
 */
using System.Collections.Generic;

namespace FENVAVEL.Meeting.MembershipState
{
	public class NoMembershipState : MembershipStateBase
	{
		public readonly EndMeetingReason EndMeetingReason;
		private readonly List<IRemoteHost> _pendingInvitations;

		public NoMembershipState(EndMeetingReason endMeetingReason, IMembershipStateContext membershipStateContext, StateDependencies stateDependencies)
			: base(membershipStateContext, stateDependencies)
		{
			EndMeetingReason = endMeetingReason;
			_pendingInvitations = new List<IRemoteHost>();
		}

		public override void InvitedToMeeting(IRemoteHostInfo remoteHostInfo)
		{
			// If the scheduler is no longer running, the fallback still makes a remote host and
			// rejects it.
			Scheduler.Schedule(() =>
				{
					var remoteHost = StateDependencies.RemoteHostFactory.Make(remoteHostInfo);
					_pendingInvitations.Add(remoteHost);
					MembershipStateContext.OnHostInvitedUsToMeeting(remoteHostInfo, clientResponse => Scheduler.Schedule(
						() =>
							{
								// Removing first keeps the exit step from answering this
								// invitation a second time.
								_pendingInvitations.Remove(remoteHost);
								if (clientResponse != InvitationResponse.Accept)
								{
									RespondAndRelease(remoteHost, clientResponse);
								}
								else
								{
									MoveToGuestMembershipState(remoteHost, remoteHostInfo);
								}
							}, 
							null,
							() =>
								{
									// Rejects only if still pending; when the exit step has
									// already answered and cleared the list, Remove returns false
									// and nothing is sent.
									if (_pendingInvitations.Remove(remoteHost))
									{
										RespondAndRelease(remoteHost, InvitationResponse.RejectContactingServer);
									}
								}));

				}, 
				workToDoIfNotRunning: () => MakeRespondAndRelease(remoteHostInfo));
		}

		public override void RejoinMeeting(IRemoteHostInfo remoteHostInfo)
		{
			// A rejoin skips asking the context and moves straight to the guest state.
			Scheduler.Schedule(() =>
				{
					var remoteHost = StateDependencies.RemoteHostFactory.Make(remoteHostInfo);
					MoveToGuestMembershipState(remoteHost, remoteHostInfo);
				},
				workToDoIfNotRunning: () => MakeRespondAndRelease(remoteHostInfo));
		}

		public override void StartMeeting(MeetingRoster meetingRoster)
		{
			MembershipStateContext.SetMembershipState(new HostMembershipState(MembershipStateContext, StateDependencies, meetingRoster));
		}

		public override void EnteredState()
		{
			MembershipStateContext.OnMeetingEnded(EndMeetingReason);
		}

		protected override void DoExitingState()
		{
			// Each pending invitation is answered with RejectContactingServer before the list is
			// cleared.
			foreach (var remoteHost in _pendingInvitations)
			{
				RespondAndRelease(remoteHost, InvitationResponse.RejectContactingServer);
			}
			_pendingInvitations.Clear();
		}

		private void MoveToGuestMembershipState(IRemoteHost remoteHost, IRemoteHostInfo remoteHostInfo)
		{
			MembershipStateContext.SetMembershipState(new GuestMembershipState(MembershipStateContext, StateDependencies, remoteHost, remoteHostInfo));
		}

		private void MakeRespondAndRelease(IRemoteHostInfo remoteHostInfo)
		{
			RespondAndRelease(StateDependencies.RemoteHostFactory.Make(remoteHostInfo), InvitationResponse.RejectContactingServer);
		}

		private void RespondAndRelease(IRemoteHost remoteHost, InvitationResponse clientResponse)
		{
			remoteHost.RespondToMeetingRequest(clientResponse);
			StateDependencies.RemoteHostFactory.Release(remoteHost);
		}
	}
}
