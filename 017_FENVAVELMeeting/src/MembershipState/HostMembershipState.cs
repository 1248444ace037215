/*
 * Runs the host's side of a meeting: it connects to each invited guest, tracks each guest's status
 * and presenter, and keeps the roster in step for the local context and for the guests that are
 * viewing. Members are stored as copies in one dictionary, each with the remote guest connection
 * currently open for it, or null when none is open. Factory results and guest events arrive as
 * callbacks and are handed to the scheduler before they touch this state; most go through
 * Schedule, which drops work for members already removed. The host presents while no guest
 * presenter is set, and the shared sharing state is switched between Present and View to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FENVAVEL.Meeting.MembershipState.SharingState;

namespace FENVAVEL.Meeting.MembershipState
{
	public class HostMembershipState : SharingStateMembershipStateBase
	{
		/// <summary>
		/// Keys are this state's own copies of the members; a null value means no live connection
		/// (still connecting, declined or disconnected). Lookups go by member Id through
		/// GetRemoteKvp, so callers may pass any instance with the same Id.
		/// </summary>
		private readonly Dictionary<IMeetingMember, IRemoteGuest> _remoteGuests;
		/// <summary>
		/// Null means the host is presenting.
		/// </summary>
		private IMeetingMember _currentPresentingMember;
		private IViewingInfo _currentViewingInfo;
		/// <summary>
		/// Set each time a guest is pointed at the host; matched against viewing reports while the
		/// host presents.
		/// </summary>
		private IViewingInfo _lastHostViewingInfo;
		/// <summary>
		/// Only used on entry, then set to null.
		/// </summary>
		private MeetingRoster _startingRoster;
		private bool _hasAnyGuestAcceptedInvitation;

		public HostMembershipState(IMembershipStateContext membershipStateContext, StateDependencies stateDependencies, MeetingRoster roster)
			: base(membershipStateContext, stateDependencies, c => new PresentingSharingState(c, stateDependencies))
		{
			_startingRoster = roster;
			_remoteGuests = new Dictionary<IMeetingMember, IRemoteGuest>();
		}

		/// <summary>
		/// Runs the work on the scheduler only if a member with this Id is still listed when it
		/// runs; otherwise it logs and skips. The label, fallback and caller details are passed on
		/// for the scheduler's own logging.
		/// </summary>
		private void Schedule(IMeetingMember member, Action workToDo, string extraInfo = null, Action workToDoIfNotRunning = null, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
		{
			Scheduler.Schedule(() =>
				{
					if (GetRemoteKvp(member).Key == null)
					{
						Log.Warn("Work scheduled for a member that is not longer in the meeting. {0} for '{1}'", methodName, member);
						return;
					}
					workToDo();
				}
				, string.Format("{0} {1}", member, extraInfo), workToDoIfNotRunning, methodName, lineNumber);
		}

		protected override void OnEnteredSharingStateMembershipState()
		{
			// Each starting member gets an entry and a connection attempt; only the local context
			// hears of the roster, as no guest is viewing yet.
			foreach (var member in _startingRoster)
			{
				AddMember(member);
			}
			_startingRoster = null;
			OnMeetingRosterUpdated();
		}

		protected override void DoDoExitingState()
		{
			// Guests are told the meeting ended before their connections are released below.
			NotifyGuests(guest => guest.RemoveFromMeeting(EndMeetingReason.MeetingEndedByHost));

			// ToList takes a snapshot, since RemoveMember changes the dictionary during the loop.
			foreach (var member in _remoteGuests.Keys.ToList())
			{
				RemoveMember(member);
			}
		}

		protected override void OnMeetingRoleChanged(MeetingRole newMeetingRole)
		{
		}

		public override MeetingRole GetMeetingRole()
		{
			return MeetingRole.Host;
		}

		public override MeetingRoster GetMeetingRoster()
		{
			// The host is always listed first and as Present; every entry is a copy, so callers
			// cannot change the statuses kept here.
			StateDependencies.HostMeetingMember.CurrentStatus = MeetingMemberStatus.Present;
			var meetingMembers = new List<IMeetingMember> { StateDependencies.HostMeetingMember.Copy() };
			meetingMembers.AddRange(_remoteGuests.Keys.Select(m => m.Copy()));

			return new MeetingRoster(meetingMembers);
		}

		public override void StopPresenting()
		{
			SetPresenterToHostAndUpdateRoster();
		}

		public override void UpdateMeetingRoster(IEnumerable<IMeetingMember> added, IEnumerable<IMeetingMember> removed)
		{
			// Removals run before additions; a removed member with a live connection is told it
			// was removed by the host first.
			foreach (var remove in removed)
			{
				var remoteGuest = GetRemoteGuest(remove);
				if (remoteGuest != null)
				{
					remoteGuest.RemoveFromMeeting(EndMeetingReason.RemovedByHost);
				}

				RemoveMember(remove);
			}

			foreach (var add in added)
			{
				var existingMember = GetExistingMember(add);
				// Members already Viewing are left alone; any other known member, such as one
				// marked HostGaveUp, is reset to Inviting and connected again.
				if (existingMember == null || existingMember.CurrentStatus != MeetingMemberStatus.Viewing)
				{
					AddMember(add);
				}
			}

			RaiseOnMeetingRosterUpdatedAndNotifyGuests();
		}

		public override void RequestMemberToStartPresenting(IMeetingMember newPresenter)
		{
			// Resolves the stored member by Id so its stored status and connection are used.
			var member = GetRemoteKvp(newPresenter).Key;
			if (IsCurrentPresenter(member))
			{
				return;
			}

			var remoteGuest = GetRemoteGuest(member);
			// The guest's reply is handled on the scheduler; only Accept makes that guest the
			// presenter with the viewing info it sent.
			remoteGuest.RequestToGuestToStartPresenting((response, viewingInfo) => Schedule(member, () =>
				{
					if (response == PresentingRequestResponse.Accept)
					{
						SetPresenter(member, viewingInfo);
					}
				}));
		}

		public override void RequestToHostToStartPresenting()
		{
			SetPresenterToHostAndUpdateRoster();
		}

		public override void EndMeeting()
		{
			MoveToNoMembershipState(EndMeetingReason.MeetingEndedByHost);
		}

		public override void ViewingStatusUpdated(ViewingStatus viewingStatus)
		{
			Log.Debug("ViewingStatusUpdated: {0}", viewingStatus);
			// Only a local loss of the current presenter's stream ends the meeting; losing an
			// older host stream is ignored.
			if (viewingStatus.State != ViewingStatusState.DisconnectedFromPresenter)
			{
				return;
			}

			if (!IsViewingInfoCurrentPresenter(viewingStatus.ViewingInfo))
			{
				return;
			}

			MoveToNoMembershipState(EndMeetingReason.PresenterConnectionFailed);
		}

		private void MoveToNoMembershipState(EndMeetingReason endMeetingReason)
		{
			MembershipStateContext.SetMembershipState(new NoMembershipState(endMeetingReason, MembershipStateContext, StateDependencies));
		}

		private void AddMember(IMeetingMember member)
		{
			// A known Id reuses the stored entry; a new one is stored as a copy with no connection
			// yet.
			var existingMember = GetExistingMember(member);
			if (existingMember != null)
			{
				member = existingMember;
			}
			else
			{
				member = member.Copy();
				_remoteGuests.Add(member, null);
			}

			member.CurrentStatus = MeetingMemberStatus.Inviting;
			Log.Debug("Sending meeting invite to '{0}'", member);

			Make(member);
		}

		private void Make(IMeetingMember member)
		{
			// If the scheduler is no longer running, the fallback releases the new connection
			// instead of leaving it open.
			StateDependencies.RemoteGuestFactory.Make(member, (result, remoteGuest) => Scheduler.Schedule(() => 
			{
				if (ReleaseIfNoLongerInMeeting(member, remoteGuest))
					return;
				switch (result)
				{
					case RemoteGuestFactoryResult.MakeFailed:
						Log.Warn("Connection to '{0}' unsuccessful, trying again.", member);
						// MakeFailed retries without limit. Only MakeError or IncompatibleVersion
						// end the attempts.
						member.CurrentStatus = MeetingMemberStatus.HostGaveUp;
						RaiseOnMeetingRosterUpdatedAndNotifyGuests();
						Make(member);
						break;
					case RemoteGuestFactoryResult.IncompatibleVersion:
						Log.Warn("Unable to connect to '{0}' because they are incompatible.", member);
						member.CurrentStatus = MeetingMemberStatus.GuestIncompatible;
						RaiseOnMeetingRosterUpdatedAndNotifyGuests();
						break;
					case RemoteGuestFactoryResult.MakeError:
						Log.Warn("Giving up on connection to '{0}'.", member);
						member.CurrentStatus = MeetingMemberStatus.HostGaveUp;
						RaiseOnMeetingRosterUpdatedAndNotifyGuests();
						break;
					default:
						Log.Debug("Connection established with '{0}'", member);
						// Any older connection for the member is released before the new one
						// replaces it.
						ReleaseExistingRemoteGuest(member);
						_remoteGuests[member] = remoteGuest;
						StartRemoteGuest(member, remoteGuest);
						// Status is reset only when an earlier failure changed it, so the roster
						// is only raised when something changed.
						if (member.CurrentStatus != MeetingMemberStatus.Inviting)
						{
							member.CurrentStatus = MeetingMemberStatus.Inviting;
							RaiseOnMeetingRosterUpdatedAndNotifyGuests();
						}
						break;
				}
			},  workToDoIfNotRunning: () => StateDependencies.RemoteGuestFactory.Release(remoteGuest))
			);
		}

		/// <summary>
		/// A connection made for a member removed in the meantime is released instead of stored.
		/// </summary>
		private bool ReleaseIfNoLongerInMeeting(IMeetingMember member, IRemoteGuest remoteGuest)
		{
			if (_remoteGuests.ContainsKey(member))
				return false;
			Log.Warn("Connection result for a member that is not longer in the meeting: '{0}'", member);
			if (remoteGuest != null)
			{
				StateDependencies.RemoteGuestFactory.Release(remoteGuest);
			}
			return true;
		}

		private void ReleaseExistingRemoteGuest(IMeetingMember member)
		{
			var existingRemoteGuest = _remoteGuests[member];
			if (existingRemoteGuest != null)
			{
				StateDependencies.RemoteGuestFactory.Release(existingRemoteGuest);
			}
		}

		private void Remake(IMeetingMember member)
		{
			// Reconnects a guest that had already joined; success marks it Viewing straight away,
			// without a new invitation answer.
			StateDependencies.RemoteGuestFactory.Remake(member, (result, newGuest) => Scheduler.Schedule(() =>
			{
				if (ReleaseIfNoLongerInMeeting(member, newGuest))
					return;
				switch (result)
				{
					case RemoteGuestFactoryResult.MakeFailed:
						Log.Warn("Remake for '{0}' returned Not Connected. Retrying.", member);
						Remake(member);
						break;
					case RemoteGuestFactoryResult.MakeError:
						// Giving up leaves the HostGaveUp status set on disconnect.
						Log.Warn("Giving up on remake for '{0}'", member);
						break;
					case RemoteGuestFactoryResult.IncompatibleVersion:
						Log.Warn("Remake for '{0}' returned with Incompatible Version. giving up.", member);
						break;
					default:
						Log.Debug("Remake successful for '{0}'", member);
						member.CurrentStatus = MeetingMemberStatus.Viewing;
						// The disconnect handler has already released the old connection and set
						// this slot to null.
						_remoteGuests[member] = newGuest;
						StartRemoteGuest(member, newGuest);
						RaiseOnMeetingRosterUpdatedAndNotifyGuests();
						break;
				}
			}, workToDoIfNotRunning: () => StateDependencies.RemoteGuestFactory.Release(newGuest)));
		}

		private void StartRemoteGuest(IMeetingMember member, IRemoteGuest remoteGuest)
		{
			// Each handler captures the stored member, and handlers are attached before
			// StartRaisingEvents is called.
			remoteGuest.LeftMeeting += () => RemoteGuestOnLeftMeeting(member);
			remoteGuest.RequestedToStartPresenting += (p, r) => RemoteGuestOnRequestedToStartPresenting(member, p, r);
			remoteGuest.StoppedPresenting += () => RemoteGuestOnStoppedPresenting(member);
			remoteGuest.RespondedToInviteRequest += response => RemoteGuestRespondedToInviteRequest(member, response, remoteGuest);
			remoteGuest.Disconnected += () => RemoteGuestOnDisconnected(member);
			remoteGuest.ViewingStatusUpdated += v => RemoteGuestOnViewingStatusUpdated(member, v);
			remoteGuest.StartRaisingEvents();
		}

		private void RemoteGuestRespondedToInviteRequest(IMeetingMember member, InvitationResponse response, IRemoteGuest remoteGuest)
		{
			Schedule(member, () =>
				{
					// Accept maps to Viewing; the two rejections map to GuestIncompatible and
					// GuestGaveUp, and any other value to GuestIncompatible.
					member.CurrentStatus = GetMeetingMemberStatus(response);
					if (response == InvitationResponse.Accept)
					{
						ViewCurrentPresenter(remoteGuest);
						_hasAnyGuestAcceptedInvitation = true;
					}
					else
					{
						// A declining member keeps its roster entry with the rejection status, but
						// its connection is closed.
						StateDependencies.RemoteGuestFactory.Release(remoteGuest);
						_remoteGuests[member] = null;
					}

					RaiseOnMeetingRosterUpdatedAndNotifyGuests();
					RaiseMeetingIdleIfNeeded();
				}, response.ToString());
		}

		private void RemoteGuestOnStoppedPresenting(IMeetingMember member)
		{
			Schedule(member, () =>
				{
					if (IsCurrentPresenter(member))
					{
						SetPresenterToHostAndUpdateRoster();
					}
					else
					{
						// A guest that stops without being the presenter is just pointed back at
						// the current presenter.
						ViewCurrentPresenter(_remoteGuests[member]);
					}
				});
		}

		private void RemoteGuestOnRequestedToStartPresenting(IMeetingMember memberRequestingToPresent, IViewingInfo viewingInfo, Action<PresentingRequestResponse> action)
		{
			Schedule(memberRequestingToPresent, () =>
				{
					// A repeat request from the current presenter is accepted at once without
					// asking the context.
					if (IsCurrentPresenter(memberRequestingToPresent))
					{
						Scheduler.RaiseEvent(() => action(PresentingRequestResponse.Accept));
						return;
					}

					// The context's answer is rescheduled through Schedule, so if the guest leaves
					// before it arrives no reply is sent to it.
					MembershipStateContext.OnGuestRequestedToStartPresenting(memberRequestingToPresent, response =>
						Schedule(memberRequestingToPresent, () =>
							{
								Scheduler.RaiseEvent(() => action(response));
								if (response != PresentingRequestResponse.Accept)
								{
									return;
								}
								SetPresenter(memberRequestingToPresent, viewingInfo);
							},
							response.ToString()));
				});
		}

		private void RemoteGuestOnLeftMeeting(IMeetingMember member)
		{
			Schedule(member, () =>
				{
					// IsCurrentPresenter uses the presenter field rather than the dictionary, so
					// it still works after the removal.
					RemoveMember(member);
					if (IsCurrentPresenter(member))
					{
						// This path raises the roster update itself, so only the other branch
						// raises it directly.
						SetPresenterToHostAndUpdateRoster();
					}
					else
					{
						RaiseOnMeetingRosterUpdatedAndNotifyGuests();
					}
					RaiseMeetingIdleIfNeeded();
				});
		}

		private void RemoteGuestOnDisconnected(IMeetingMember member)
		{
			Schedule(member, () =>
				{
					// A guest that already declined has closed its side on purpose, so no
					// reconnect is tried.
					if (member.CurrentStatus == MeetingMemberStatus.GuestGaveUp || member.CurrentStatus == MeetingMemberStatus.GuestIncompatible)
					{
						return;
					}

					Log.Warn("'{0}' has disconnected.", member);
					SetMemberToDisconnectedAndRaiseOnMeetingRosterUpdatedAndNotifyGuests(member);
					Remake(member);
				});
		}

		private void RemoteGuestOnViewingStatusUpdated(IMeetingMember member, ViewingStatus viewingStatus)
		{
			Schedule(member, () =>
				{
					Log.Debug("'{0}' viewing status updated: {1}", member, viewingStatus);

					if (!IsViewingInfoCurrentPresenter(viewingStatus.ViewingInfo))
					{
						return;
					}

					// Both checks must pass: the report concerns the current presenter's stream
					// and that stream was lost.
					if (viewingStatus.State != ViewingStatusState.DisconnectedFromPresenter)
					{
						return;
					}

					// The guest is told to leave for PresenterConnectionFailed, then kept in the
					// roster as disconnected.
					GetRemoteGuest(member).RemoveFromMeeting(EndMeetingReason.PresenterConnectionFailed);

					SetMemberToDisconnectedAndRaiseOnMeetingRosterUpdatedAndNotifyGuests(member);
				});
		}

		private bool IsViewingInfoCurrentPresenter(IViewingInfo viewingInfo)
		{
			// While a guest presents, only its viewing info matches; while the host presents, only
			// the most recent host viewing info does. For example, after host infos A then B were
			// made, a report about A no longer matches.
			return _currentViewingInfo != null ? _currentViewingInfo.Equals(viewingInfo) : _lastHostViewingInfo != null && _lastHostViewingInfo.Equals(viewingInfo);
		}

		/// <summary>
		/// An Id that is not listed does nothing; no roster update is raised here.
		/// </summary>
		private void RemoveMember(IMeetingMember member)
		{
			var remoteKvp = GetRemoteKvp(member);

			if (remoteKvp.Key != null)
			{
				_remoteGuests.Remove(remoteKvp.Key);
			}
			if (remoteKvp.Value != null)
			{
				StateDependencies.RemoteGuestFactory.Release(remoteKvp.Value);
			}
		}

		private void SetMemberToDisconnectedAndRaiseOnMeetingRosterUpdatedAndNotifyGuests(IMeetingMember member)
		{
			// The member stays listed as HostGaveUp with a null connection, so it can be
			// reconnected or re-invited later.
			member.CurrentStatus = MeetingMemberStatus.HostGaveUp;
			StateDependencies.RemoteGuestFactory.Release(GetRemoteGuest(member));
			_remoteGuests[member] = null;
			RaiseOnMeetingRosterUpdatedAndNotifyGuests();
		}

		private void ViewCurrentPresenter(IRemoteGuest guest)
		{
			if (_currentPresentingMember != null)
			{
				guest.ViewIxrinix(_currentViewingInfo);
			}
			else
			{
				// Each call makes a fresh host viewing info and overwrites the stored one, so
				// across several guests only the last one made is remembered.
				_lastHostViewingInfo = StateDependencies.ViewingInfoFactory.Make();
				guest.ViewIxrinix(_lastHostViewingInfo);
			}
		}

		private void SetPresenterToHostAndUpdateRoster()
		{
			// Does nothing while the host already presents, including no roster update.
			if (_currentPresentingMember == null)
			{
				return;
			}

			ClearCurrentPresenter();
			CurrentSharingState.Present();
			NotifyGuests(ViewCurrentPresenter);
			RaiseOnMeetingRosterUpdatedAndNotifyGuests();
		}

		private void SetPresenter(IMeetingMember memberRequestingToPresent, IViewingInfo viewingInfo)
		{
			// The previous guest presenter, if any, is set back to Viewing.
			ClearCurrentPresenter();

			Log.Debug("Setting curring viewingInfo to: {0}", viewingInfo);

			_currentPresentingMember = memberRequestingToPresent;
			_currentViewingInfo = viewingInfo;
			memberRequestingToPresent.CurrentStatus = MeetingMemberStatus.Presenting;
			// Every viewing guest except the new presenter is pointed at its stream, then the host
			// switches to viewing it too.
			NotifyGuests(ViewCurrentPresenter, GetRemoteGuest(memberRequestingToPresent));
			CurrentSharingState.View(viewingInfo);
			RaiseOnMeetingRosterUpdatedAndNotifyGuests();
		}

		private void ClearCurrentPresenter()
		{
			if (_currentPresentingMember == null)
			{
				return;
			}

			_currentPresentingMember.CurrentStatus = MeetingMemberStatus.Viewing;
			_currentPresentingMember = null;
			_currentViewingInfo = null;
		}

		private bool IsCurrentPresenter(IMeetingMember newPresenter)
		{
			return DoIdsMatch(newPresenter, _currentPresentingMember);
		}

		private MeetingMemberStatus GetMeetingMemberStatus(InvitationResponse response)
		{
			switch (response)
			{
				case InvitationResponse.Accept:
					return MeetingMemberStatus.Viewing;
				case InvitationResponse.RejectContactingServer:
					return MeetingMemberStatus.GuestIncompatible;
				case InvitationResponse.RejectUserCancelled:
					return MeetingMemberStatus.GuestGaveUp;
			}

			Log.Error("Unknown InvitationResponse received: {0}", response);
			return MeetingMemberStatus.GuestIncompatible;
		}

		private void RaiseOnMeetingRosterUpdatedAndNotifyGuests()
		{
			OnMeetingRosterUpdated();
			NotifyGuests(g => g.RosterUpdated(GetMeetingRoster()));
		}

		private void OnMeetingRosterUpdated()
		{
			MembershipStateContext.OnMeetingRosterUpdated(GetMeetingRoster());
		}

		private void RaiseMeetingIdleIfNeeded()
		{
			// Fires only after some guest has accepted and every listed guest then declined or
			// gave up; because All is true on an empty dictionary, removing every guest after an
			// acceptance fires it as well.
			if (_hasAnyGuestAcceptedInvitation && _remoteGuests.Keys.All(m => m.CurrentStatus == MeetingMemberStatus.GuestIncompatible || m.CurrentStatus == MeetingMemberStatus.GuestGaveUp))
			{
				MembershipStateContext.OnMeetingIdle();
			}
		}

		private IMeetingMember GetExistingMember(IMeetingMember member)
		{
			return _remoteGuests.Keys.FirstOrDefault(m => m.Id.Equals(member.Id));
		}

		private IRemoteGuest GetRemoteGuest(IMeetingMember attendee)
		{
			return GetRemoteKvp(attendee).Value;
		}

		private KeyValuePair<IMeetingMember, IRemoteGuest> GetRemoteKvp(IMeetingMember attendee)
		{
			// Returns a default pair with null key and value when no Id matches; callers test the
			// key or value for null.
			return _remoteGuests.FirstOrDefault(g => DoIdsMatch(attendee, g.Key));
		}

		private static bool DoIdsMatch(IMeetingMember attendee, IMeetingMember g)
		{
			// A null on either side never matches, so a null presenter field makes
			// IsCurrentPresenter false.
			return attendee != null && g != null && g.Id.Equals(attendee.Id);
		}

		private void NotifyGuests(Action<IRemoteGuest> action, IRemoteGuest excludeRemoteGuest = null)
		{
			// Only Viewing or Presenting members are notified, and the exclusion compares
			// connections by reference; with the default null exclusion, entries without a
			// connection are skipped as well.
			var accepted = _remoteGuests.Where(kvp => kvp.Value != excludeRemoteGuest && (kvp.Key.CurrentStatus == MeetingMemberStatus.Viewing || kvp.Key.CurrentStatus == MeetingMemberStatus.Presenting));
			foreach (var remoteGuest in accepted)
			{
				action(remoteGuest.Value);
			}
		}
	}
}
