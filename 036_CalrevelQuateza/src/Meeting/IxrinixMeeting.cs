/*
 * Adapts a meeting session (IMeeting) to the IIxrinixMeeting interface. Start subscribes to the
 * session's events and Stop removes those subscriptions. Each handler converts session types into
 * this program's meeting types and raises a matching event of its own. An invitation or presenting
 * request is either answered at once when auto-accept is on, or stored in _pendingMessages with
 * its reply callback; AnswerRequest later runs that callback. Role and roster queries turn the
 * session's callback APIs into blocking calls by waiting on a ManualResetEvent, and presenter
 * changes are gated by CanChangePresenter, which checks roster order, member status and
 * IsExternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using FENVAVEL.Logging;
using FENVAVEL.Meeting;
using Calrevel.Quateza.AddressBook;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Quateza.Resources;
using Fix.RemoteSite;
using Fix.Jalvera;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Resources;
using AnnotationSharingState = FENVAVEL.Meeting.AnnotationSharingState;
using MeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole;
using ViewingStatus = Fix.Jalvera.Quateza.Common.Meetings.ViewingStatus;
using WhiteboardSharingState = FENVAVEL.Meeting.WhiteboardSharingState;

namespace Calrevel.Quateza.Meeting
{
    /// <summary>
    /// Handles interfacing the Ixrinix's MeetingSession with the UbiNodeMeeting external interface.
    /// </summary>
    public class IxrinixMeeting : IIxrinixMeeting, IComponent
    {
        /// <summary>
        /// When false, incoming invitations are answered with NoLicense and StartMeeting refuses to
        /// start.
        /// </summary>
        readonly bool _isMeetingEnabled;
        private static readonly TraceQueue Log = new TraceQueue(typeof (IxrinixMeeting));
        readonly IMeeting _meeting;
        readonly IIxrinixAddressBookManager _addressBookManager;
        /// <summary>
        /// Requests waiting for a user answer, each mapped to the callback that sends the reply
        /// (true means accept). Every access locks on this dictionary itself.
        /// </summary>
        readonly Dictionary<MeetingRequest, Action<bool>> _pendingMessages;
        /// <summary>
        /// Written by SetAutoAcceptMeetingRequests and read by the three request handlers without a
        /// lock.
        /// </summary>
        bool _autoAcceptMeetingRequests;
        /// <summary>
        /// Last role passed on through MeetingRoleChanged, used to suppress repeated notifications
        /// of the same role.
        /// </summary>
        MeetingRole _lastMeetingRole;
        public string Name
        {
            get { return "Ixrinix Meeting"; }
        }

        /// <summary>
        /// Every event starts with an empty handler, so raising it never needs a null check even
        /// with no subscribers.
        /// </summary>
        public event Action<MeetingRole> MeetingRoleChanged = a => { };

        public event Action<bool> WhiteboardChanged = a => { };

        public event Action<AnnotationState> AnnotationChanged = a => { };

        public event Action<List<MeetingMember>> MeetingRosterUpdated = a => { };

        public event Action<List<MeetingRequest>> MeetingRequestsUpdated = a => { };

        public event Action<EndMeetingReason> MeetingEnded = a => { };

        public event Action<MeetingViewingInfo> PresentingStarting = a => { };

        public event Action<MeetingViewingInfo> ViewingStarting = a => { };

        /// <summary>
        /// Set when viewing starts; cleared when the meeting ends or when we start presenting.
        /// </summary>
        public MeetingViewingInfo LastViewingInfo { get; private set; }


        public IxrinixMeeting(bool isMeetingEnabled, IMeeting meeting, IIxrinixAddressBookManager addressBookManager)
        {
            _isMeetingEnabled = isMeetingEnabled;
            _meeting = meeting;
            _addressBookManager = addressBookManager;
            // Starts as a value none of the translations produce, so the first role reported
            // always raises MeetingRoleChanged, including None.
            _lastMeetingRole = (MeetingRole) (-1);
            _pendingMessages = new Dictionary<MeetingRequest, Action<bool>>();
        }

        /// <summary>
        /// Must be paired with Stop. Calling Start twice adds every handler twice, so each session
        /// event would then be handled twice.
        /// </summary>
        public void Start()
        {
            _meeting.MeetingEnded += MeetingOnMeetingEnded;
            _meeting.PresentingStarting += MeetingOnPresentingStarting;
            _meeting.ViewingStarting += MeetingOnViewingStarting;
            _meeting.WhiteboardChanged += MeetingOnWhiteboardChanged;
            _meeting.AnnotationChanged += MeetingOnAnnotationChanged;
            _meeting.MeetingRosterUpdated += MeetingOnMeetingRosterUpdated;
            _meeting.MeetingRoleUpdated += MeetingOnMeetingRoleUpdated;
            _meeting.MeetingIdle += MeetingOnMeetingIdle;
            _meeting.HostInvitedUsToMeeting += MeetingOnHostInvitedUsToMeeting;
            _meeting.HostRequestedUsToPresent += MeetingOnHostRequestedUsToPresent;
            _meeting.GuestRequestedToPresent += MeetingOnGuestRequestedToPresent;
            Log.Info("Briomeeting started.");
        }

        /// <summary>
        /// Removes exactly the handlers that Start added. Unlike Start, it writes no log entry.
        /// </summary>
        public void Stop()
        {
            _meeting.MeetingEnded -= MeetingOnMeetingEnded;
            _meeting.PresentingStarting -= MeetingOnPresentingStarting;
            _meeting.ViewingStarting -= MeetingOnViewingStarting;
            _meeting.WhiteboardChanged -= MeetingOnWhiteboardChanged;
            _meeting.AnnotationChanged -= MeetingOnAnnotationChanged;
            _meeting.MeetingRosterUpdated -= MeetingOnMeetingRosterUpdated;
            _meeting.MeetingRoleUpdated -= MeetingOnMeetingRoleUpdated;
            _meeting.MeetingIdle -= MeetingOnMeetingIdle;
            _meeting.HostInvitedUsToMeeting -= MeetingOnHostInvitedUsToMeeting;
            _meeting.HostRequestedUsToPresent -= MeetingOnHostRequestedUsToPresent;
            _meeting.GuestRequestedToPresent -= MeetingOnGuestRequestedToPresent;
        }

        /// <summary>
        /// Listeners get a copy of the pending keys taken under the lock, not the live dictionary.
        /// </summary>
        private void OnMeetingRequestsUpdated()
        {
            MeetingRequestsUpdated(GetPendingMeetingRequests());
        }

        /// <summary>
        /// Logs on every call but raises the event only on a change. Reports of Host, Host, Guest
        /// give two MeetingRoleChanged events, for Host and then Guest.
        /// </summary>
        private void OnMeetingRoleChanged(MeetingRole newRole)
        {
            Log.Info("My role in this Ixrinix meeting is {0}", newRole.ToString());
            if (_lastMeetingRole == newRole) return;

            _lastMeetingRole = newRole;
            MeetingRoleChanged(newRole); //Only raised if change has occurred
        }

        void MeetingOnMeetingRoleUpdated(FENVAVEL.Meeting.MeetingRole meetingRole)
        {
            OnMeetingRoleChanged(TranslateMeetingRole(meetingRole));
        }

        /// <summary>
        /// Maps the session's roles by name onto this program's roles. Any value not listed becomes
        /// None.
        /// </summary>
        private MeetingRole TranslateMeetingRole(FENVAVEL.Meeting.MeetingRole role)
        {
            switch (role)
                {
                    case FENVAVEL.Meeting.MeetingRole.None:
                        return MeetingRole.None;

                    case FENVAVEL.Meeting.MeetingRole.Host:
                        return MeetingRole.Host;

                    case FENVAVEL.Meeting.MeetingRole.Presenter:
                        return MeetingRole.Presenter;

                    case FENVAVEL.Meeting.MeetingRole.Guest:
                        return MeetingRole.Guest;

                    case FENVAVEL.Meeting.MeetingRole.Temp:
                        return MeetingRole.Temp;

                    default:
                        return MeetingRole.None;
        }
        }

        /// <summary>
        /// When the session reports the meeting idle, the meeting is ended right away.
        /// </summary>
        void MeetingOnMeetingIdle()
        {
            _meeting.EndMeeting();
        }

        void MeetingOnWhiteboardChanged(WhiteboardSharingState currentWhiteboardSharingState)
        {
            // Listeners get true only for WhiteboardSharingState.On.
            WhiteboardChanged(currentWhiteboardSharingState == WhiteboardSharingState.On);
        }
        void MeetingOnAnnotationChanged(AnnotationSharingState annotationSharingState)
        {
            // Annotation sharing On maps to HMirror; every other state maps to None.
            AnnotationChanged(annotationSharingState == AnnotationSharingState.On ? AnnotationState.HMirror : AnnotationState.None);
        }


        /// <summary>
        /// The member must be a RabbitMeetingMember. Otherwise the error is logged and the handler
        /// returns without invoking action, so no reply is sent.
        /// </summary>
        void MeetingOnGuestRequestedToPresent(IMeetingMember meetingMember, Action<PresentingRequestResponse> action)
        {
            var member = meetingMember as RabbitMeetingMember;
            if (member == null)
            {
                Log.Error("Incorrect meetingMember given: {0}", meetingMember);
                return;
            }

            if (_autoAcceptMeetingRequests)
            {
                Log.Debug("Auto accepting Guest '{0}' request to present", member.Name);
                action(PresentingRequestResponse.Accept);
                return;
            }

            // Queued for the user; their true or false answer in AnswerRequest becomes Accept or
            // Reject.
            AddMessage(MeetingRequestType.GuestRequestedToPresent, member.Name, member.Location, member.ConnectionInfo.Host,
                r =>
                {
                    PresentingRequestResponse response = r ? PresentingRequestResponse.Accept : PresentingRequestResponse.Reject;
                    Log.Debug("Answering Guest '{0}' request to present with {1}", member.Name, response);
                    action(response);
                });
        }

        /// <summary>
        /// Same flow as a guest's request, but the remote host must arrive as a Handshake, which
        /// supplies the name, location and hostname.
        /// </summary>
        void MeetingOnHostRequestedUsToPresent(IRemoteHostInfo remoteHostInfo, Action<PresentingRequestResponse> action)
        {
            var info = remoteHostInfo as Handshake;
            if (info == null)
            {
                Log.Error("Incorrect remoteHostInfo given: {0}", remoteHostInfo);
                return;
            }

            if (_autoAcceptMeetingRequests)
            {
                Log.Debug("Auto accepting presenting request from {0}", info.IxrinixName);
                action(PresentingRequestResponse.Accept);
                return;
            }

            AddMessage(MeetingRequestType.HostRequestedToPresent, info.IxrinixName, info.IxrinixLocation, info.Hostname,
                r =>
                {
                    PresentingRequestResponse response = r ? PresentingRequestResponse.Accept : PresentingRequestResponse.Reject;
                    Log.Debug("Responding to Host '{0}' requesting to us to present with {1}", info.IxrinixName, response);
                    action(response);
                });
        }

        /// <summary>
        /// The license check comes before the type check, so an unlicensed unit replies NoLicense
        /// even when remoteHostInfo is not a Handshake.
        /// </summary>
        void MeetingOnHostInvitedUsToMeeting(IRemoteHostInfo remoteHostInfo, Action<InvitationResponse> action)
        {
            if (!_isMeetingEnabled)
            {
                Log.Debug("Meeting request received, but this Ixrinix does not have a license.");
                action(InvitationResponse.NoLicense);
                return;
            }

            var info = remoteHostInfo as Handshake;
            if (info == null)
            {
                Log.Error("Incorrect remoteHostInfo given: {0}", remoteHostInfo);
                return;
            }

            if (_autoAcceptMeetingRequests)
            {
                Log.Debug("Auto Accepting meeting invitation from {0}", info.IxrinixName);
                action(InvitationResponse.Accept);
                return;
            }

            AddMessage(MeetingRequestType.MeetingInvitation, info.IxrinixName, info.IxrinixLocation, info.Hostname,
                r =>
                {
                    // A declined invitation is sent as RejectUserCancelled rather than a plain
                    // reject.
                    InvitationResponse response = r ? InvitationResponse.Accept : InvitationResponse.RejectUserCancelled;
                    Log.Debug("Invitation from {0} is being {1}", info.IxrinixName, response);
                    action(response);
                });
        }

        /// <summary>
        /// Wraps the request details in a MeetingRequest, which becomes the dictionary key and
        /// carries the ID that AnswerRequest matches.
        /// </summary>
        void AddMessage(MeetingRequestType type, string name, string location, string hostname, Action<bool> action)
        {
            var message = new MeetingRequest(type) {Name = name, Location = location, Hostname = hostname};

            AddMessage(action, message);
        }

        /// <summary>
        /// Only the insert is locked. Listeners are notified after the lock is released, so their
        /// code does not run while the lock is held. Dictionary.Add throws if an equal key is
        /// already present.
        /// </summary>
        private void AddMessage(Action<bool> action, MeetingRequest req)
        {
            lock (_pendingMessages)
            {
                _pendingMessages.Add(req, action);
            }
            OnMeetingRequestsUpdated();
        }

        void MeetingOnMeetingRosterUpdated(MeetingRoster meetingRoster)
        {
            // The `as` cast yields null for any roster entry that is not a MeetingMember, so such
            // entries reach listeners as null items.
            MeetingRosterUpdated(meetingRoster.Select(m => m as MeetingMember).ToList());
        }

        void MeetingOnMeetingEnded(EndMeetingReason endMeetingReason)
        {
            // Cleared first so that listeners reacting to MeetingEnded no longer see the old
            // viewing info.
            LastViewingInfo = null;
            MeetingEnded(endMeetingReason);
        }

        void MeetingOnViewingStarting(IViewingInfo viewingInfo)
        {
            // A direct cast: an IViewingInfo that is not a MeetingViewingInfo throws
            // InvalidCastException before anything is raised.
            LastViewingInfo = (MeetingViewingInfo) viewingInfo;
            Log.Debug("ViewingStarting : {0}", LastViewingInfo);
            ViewingStarting(LastViewingInfo);
        }

        void MeetingOnPresentingStarting(IPresentingInfo presentingInfo)
        {
            // Presenting replaces viewing, so the stored viewing info is dropped. The presenting
            // info is then cast directly to MeetingViewingInfo.
            LastViewingInfo = null;
            PresentingStarting((MeetingViewingInfo) presentingInfo);
        }

        /// <summary>
        /// Takes the first pending request whose ID matches and removes it. If the answer is
        /// accept, every other pending request is also removed and later rejected. With A, B and C
        /// pending, accepting B clears the dictionary, sends listeners an empty list, calls the
        /// callbacks of A and C with false, and finally calls B's callback with true. Rejecting B
        /// leaves A and C pending. All callbacks run outside the lock.
        /// </summary>
        public void AnswerRequest(string requestId, bool response)
        {
            Log.Debug("Answering request '{0}' with {1}", requestId, response);

            Action<bool> messageAction = null;
            List<Action<bool>> autoRejectedRequests = null;

            lock (_pendingMessages)
            {
                MeetingRequest responded = null;

                foreach (KeyValuePair<MeetingRequest, Action<bool>> kvp in _pendingMessages.Where(kvp => kvp.Key.ID == requestId))
                {
                    responded = kvp.Key;
                    messageAction = kvp.Value;
                    break;
                }

                if (responded != null)
                {
                    _pendingMessages.Remove(responded);

                    // If we are accepting the request, go ahead and clear out the others
                    if (response && _pendingMessages.Count > 0)
                    {
                        autoRejectedRequests = _pendingMessages.Values.ToList();
                        _pendingMessages.Clear();
                    }
                }
            }

            // No match also means no MeetingRequestsUpdated event and no callback.
            if (messageAction == null)
            {
                Log.Warn("An unknown requestId was sent: {0}", requestId);
                return;
            }

            // Listeners hear of the changed list before any reply is sent to a remote side.
            OnMeetingRequestsUpdated();

            // Auto-reject the rest
            if (autoRejectedRequests != null)
            {
                Log.Debug("Accepting meeting request. Rejecting remaining {0} request(s)", autoRejectedRequests.Count);
                foreach (var rejc in autoRejectedRequests) rejc(false);
            }

            messageAction(response);
        }

        /// <summary>
        /// Translates the user's viewing decision for the session. If viewingInfo does not
        /// implement IViewingInfo, a warning is logged and null is still sent on. Any status other
        /// than Accepted or Rejected is sent as Error.
        /// </summary>
        public void ViewingStatusUpdated(MeetingViewingInfo viewingInfo, ViewingStatus viewingStatus)
        {
            var informationToSend = viewingInfo as IViewingInfo;
            if (informationToSend == null) Log.Warn("Wrong type of ViewingInfo passed in: {0}", viewingInfo);

            ViewingStatusState responseToSend = ViewingStatusState.Error;
            switch (viewingStatus)
            {
                case ViewingStatus.Accepted:
                    responseToSend = ViewingStatusState.Accepted;
                    break;
                case ViewingStatus.Rejected:
                    responseToSend = ViewingStatusState.Rejected;
                    break;
            }

            _meeting.ViewingStatusUpdated(new FENVAVEL.Meeting.ViewingStatus(informationToSend, responseToSend));
        }

        public void SetAutoAcceptMeetingRequests(bool autoAcceptMeetingRequests)
        {
            _autoAcceptMeetingRequests = autoAcceptMeetingRequests;
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while requests are added or
        /// answered.
        /// </summary>
        public List<MeetingRequest> GetPendingMeetingRequests()
        {
            lock (_pendingMessages)
            {
                return _pendingMessages.Keys.ToList();
            }
        }

        /// <summary>
        /// Returns the constant 1.
        /// </summary>
        public int GetVersion()
        {
            return 1;
        }

        #region IIxrinixMeeting Members

        /// <summary>
        /// Blocks the calling thread until the session's GetMeetingRole callback calls latch.Set. A
        /// role not handled in the switch leaves the result at None.
        /// </summary>
        public MeetingRole GetCurrentMeetingRole()
        {
            var latch = new ManualResetEvent(false);
            var role = MeetingRole.None;

            _meeting.GetMeetingRole(r =>
            {
                switch (r)
                {
                    case FENVAVEL.Meeting.MeetingRole.Host:
                        role = MeetingRole.Host;
                        break;

                    case FENVAVEL.Meeting.MeetingRole.None:
                        role = MeetingRole.None;
                        break;

                    case FENVAVEL.Meeting.MeetingRole.Presenter:
                        role = MeetingRole.Presenter;
                        break;

                    case FENVAVEL.Meeting.MeetingRole.Guest:
                        role = MeetingRole.Guest;
                        break;

                    case FENVAVEL.Meeting.MeetingRole.Temp:
                        role = MeetingRole.Temp;
                        break;
                }

                latch.Set();
            });

            latch.WaitOne();
            return role;
        }

        /// <summary>
        /// Reports None to listeners before ending the session, so they see the role change even if
        /// the session reports none.
        /// </summary>
        public void EndCurrentMeeting()
        {
            OnMeetingRoleChanged(MeetingRole.None);
            _meeting.EndMeeting();
        }

        /// <summary>
        /// Each read makes blocking calls to the session: one to fetch the roster through Members,
        /// and one for the role through InMeeting.
        /// </summary>
        public bool IsChangingPresenterAllowed
        {
            get { return CanChangePresenter(Members); }
        }

        /// <summary>
        /// Returns false outside a meeting or with fewer than two members. The first member is
        /// skipped; the rest count as viewers if their status is None, TimedOut or Accepted. No
        /// viewers gives false and one viewer gives true. With several, all must share the same
        /// IsExternal value: a host, then viewer A external and viewer B internal, gives false.
        /// </summary>
        bool CanChangePresenter<T>(List<T> meetingMembers) where T : MeetingMember
        {
            if (!InMeeting || meetingMembers.Count() < 2)
                return false;

            //Make sure that there is someone to present to
            List<T> viewers = meetingMembers
                .Skip(1) // skip the top one, he is already presenting
                .Where(m => m.Status == MeetingRequestResponse.None ||m.Status == MeetingRequestResponse.TimedOut || m.Status == MeetingRequestResponse.Accepted)
                .ToList();

            if (!viewers.Any())
                return false;

            if (viewers.Count() == 1)
                return true;

            //If there are multiple viewers, all of them need to in the meeting
            bool isExternalForAllBriosMustBeThis = viewers.First().IsExternal;
            return viewers.Skip(1).All(m => m.IsExternal == isExternalForAllBriosMustBeThis);
        }

        /// <summary>
        /// Built from a fresh blocking roster fetch on every read, so two reads may differ.
        /// </summary>
        public List<MeetingMember> Members
        {
            get { return GetMeetingMembers().Cast<MeetingMember>().ToList(); }
        }

        /// <summary>
        /// Waits until the GetMeetingRoster callback has stored the roster. The hard cast throws if
        /// any entry is not a RabbitMeetingMember.
        /// </summary>
        IEnumerable<RabbitMeetingMember> GetMeetingMembers()
        {
            var resetEvent = new ManualResetEvent(false);

            MeetingRoster roster = null;
            _meeting.GetMeetingRoster(r =>
            {
                roster = r;
                resetEvent.Set();
            });

            resetEvent.WaitOne();

            List<RabbitMeetingMember> members = roster.Select(m => (RabbitMeetingMember) m).ToList();
            return members;
        }

        /// <summary>
        /// Every read asks the session again through the blocking GetCurrentMeetingRole.
        /// </summary>
        public bool InMeeting
        {
            get { return GetCurrentMeetingRole() != MeetingRole.None; }
        }

        /// <summary>
        /// Returns false without a license. Otherwise the meeting starts with one member for each
        /// given remote site, and this unit reports itself as Host.
        /// </summary>
        public bool StartMeeting(List<RemoteSite> remoteSites)
        {
            if (!_isMeetingEnabled)
            {
                Log.Warn("Tried to start meeting without a meeting license.");
                return false;
            }

            // Create our own roster to start the meeting from existing remote sites
            var meetingRoster = new MeetingRoster(remoteSites.Select(rs => new RabbitMeetingMember(Calrevel.Quateza.Common.Meetings.ConejoMeetings.MeetingMember.FromRemoteSite(rs))));
            _meeting.StartMeeting(meetingRoster);
            OnMeetingRoleChanged(MeetingRole.Host); //Not always called

            return true;
        }

        /// <summary>
        /// Applies additions and removals by ID to the current roster. Returns null when the update
        /// is sent to the session, or a resource property name when it is refused. The calling
        /// thread blocks until the roster callback finishes.
        /// </summary>
        public string ManageMeeting(List<Guid> addList, List<Guid> dropList)
        {
            // Get the current rosters to query
            var latch = new ManualResetEvent(false);
            string result = null;

            _meeting.GetMeetingRoster(roster =>
            {
                // Create our query lists to remove and add
                var rosterList = roster.Cast<RabbitMeetingMember>().ToList();
                // Lazy query: it is evaluated when filteredList is built and again inside
                // UpdateRoster, each time against rosterList.
                var toRemove = rosterList.Where(m => dropList.Any(dropId => m.MemberID.Equals(dropId)));
                // Address book entries with a requested ID are cast to RemoteSiteAddressBookEntry
                // and then to RemoteSite; any other entry type throws inside the callback.
                var toAdd = _addressBookManager.Book.Where(entry => addList.Any(addId => entry.ID.Equals(addId)))
                                               .Select(e => new RabbitMeetingMember((RemoteSite) (RemoteSiteAddressBookEntry) e))
                                               .ToList();

                // Filter out ones to remove. This is done as a seperate call so that we don't "add" and then "remove".
                var filteredList = rosterList.Where(m => !toRemove.Any(r => r.Id.Equals(m.Id)));

                //Make sure the first remote site after the Host is accepted or temp (can't drop a Ixrinix already marked for the first slot)
                var resultList = filteredList.Union(toAdd).ToList();
                // The check applies only when some member of the new roster still has the Temp
                // role. Then the update is refused unless CanChangePresenter would pass for that
                // roster. If no member is Temp, the roster is always sent.
                if (!resultList.All(m => m.CurrentMeetingRole != MeetingRole.Temp) && !CanChangePresenter(resultList))
                {
                    Log.Warn("Can't add new members without changing presenter back to host.");
                    // Returns the name of the resource property, not its text; the caller looks up
                    // the message.
                    result = ResourceName.GetPropertyName(() => HomeResources.cantChangeMeetingRosterBecauseOfPresenter);
                }
                else
                _meeting.UpdateRoster(toAdd, toRemove);

                latch.Set();
            });

            latch.WaitOne();
            return result;
        }

        /// <summary>
        /// Ignored when CanChangePresenter fails for the current roster. The member is looked up in
        /// another roster fetch.
        /// </summary>
        public void ChangePresenter(System.Guid memberId)
        {
            if (!IsChangingPresenterAllowed)
            {
                Log.Warn("Tried to change presenter when it isn't allowed. Ignoring.");
                return;
            }

            _meeting.ChangePresenter(GetMeetingMember(memberId));
            }

        /// <summary>
        /// FirstOrDefault gives null when no member has that ID.
        /// </summary>
        IMeetingMember GetMeetingMember(Guid id)
        {
            return GetMeetingMembers().FirstOrDefault(m => m.MemberID.Equals(id));
        }

        /// <summary>
        /// Same gate as ChangePresenter, but the bool result tells the caller whether
        /// StopPresenting was sent.
        /// </summary>
        public bool StopPresenting()
        {
            if (!IsChangingPresenterAllowed)
            {
                Log.Warn("Tried to stop presenting when change presenter isn't allowed. Ignorning.");
                return false;
            }

            _meeting.StopPresenting();

            return true;
        }

        /// <summary>
        /// Sent to the session only when the presenter gate passes; otherwise a warning is logged
        /// and nothing is sent.
        /// </summary>
        public void RequestToHostToStartPresenting()
        {
            if (!IsChangingPresenterAllowed)
            {
                Log.Warn("Tried to request to present when changing presenters isn't allowed. Ignoring.");
                return;
            }

            _meeting.RequestToHostToStartPresenting();
        }
        #endregion
    }
}
