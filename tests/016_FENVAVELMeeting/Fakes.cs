using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;
using FENVAVEL.Meeting.MembershipState.SharingState;

namespace Tests.Meeting
{
    // Test fakes for the interfaces the server (036) implements over RabbitMQ.
    class Info : IViewingInfo, IPresentingInfo, IRemoteHostInfo { }

    class Member : IMeetingMember
    {
        public Member(object id) { Id = id; }
        public object Id { get; }
        public MeetingMemberStatus CurrentStatus { get; set; }
        public IMeetingMember Copy() => new Member(Id) { CurrentStatus = CurrentStatus };
    }

    class Guest : IRemoteGuest
    {
        public event Action LeftMeeting = delegate { }, StoppedPresenting = delegate { }, Disconnected = delegate { };
        public event Action<IViewingInfo, Action<PresentingRequestResponse>> RequestedToStartPresenting = delegate { };
        public event Action<InvitationResponse> RespondedToInviteRequest = delegate { };
        public event Action<ViewingStatus> ViewingStatusUpdated = delegate { };
        public EndMeetingReason? Removed;
        public IViewingInfo Viewing;
        public Action<PresentingRequestResponse, IViewingInfo> PresentRequest;
        public void Respond(InvitationResponse r) => RespondedToInviteRequest(r);
        public void StartRaisingEvents() { }
        public void RemoveFromMeeting(EndMeetingReason reason) => Removed = reason;
        public void RosterUpdated(MeetingRoster roster) { }
        public void ViewIxrinix(IViewingInfo presenter) => Viewing = presenter;
        public void RequestToGuestToStartPresenting(Action<PresentingRequestResponse, IViewingInfo> response) => PresentRequest = response;
    }

    class Host : IRemoteHost
    {
        public event Action<EndMeetingReason> RemovedFromMeeting = delegate { };
        public event Action<Action<PresentingRequestResponse, IViewingInfo>> HostRequestsUsToStartPresenting = delegate { };
        public event Action<MeetingRoster> MeetingRosterUpdated = delegate { };
        public event Action<IViewingInfo> StartViewingNewPresenter = delegate { };
        public event Action Disconnected = delegate { };
        public readonly List<InvitationResponse> Responses = new List<InvitationResponse>();
        public IViewingInfo AskedToPresent;
        public void Remove(EndMeetingReason reason) => RemovedFromMeeting(reason);
        public void AskToPresent(Action<PresentingRequestResponse, IViewingInfo> answer) => HostRequestsUsToStartPresenting(answer);
        public void View(IViewingInfo presenter) => StartViewingNewPresenter(presenter);
        public void Roster(MeetingRoster roster) => MeetingRosterUpdated(roster);
        public void StartRaisingEvents() { }
        public void RespondToMeetingRequest(InvitationResponse response) => Responses.Add(response);
        public void RequestToHostForUsToStartPresenting(IViewingInfo v, Action<PresentingRequestResponse> r) => AskedToPresent = v;
        public void StopPresenting() { }
        public void LeavingMeeting() { }
        public void ViewingStatusUpdated(ViewingStatus viewingStatus) { }
    }

    class Presenter : IPresenter
    {
        public event Action<WhiteboardSharingState> WhiteboardSharingStateChanged = delegate { };
        public event Action<AnnotationSharingState> AnnotationSharingStateChanged = delegate { };
        public event Action<CheckPresentingConnectionResult> ConnectionResult = delegate { };
        public event Action Disconnected = delegate { };
        public bool Joined;
        public void Connect(CheckPresentingConnectionResult result) => ConnectionResult(result);
        public void StartRaisingEvents() { }
        public void Join() => Joined = true;
        public void WhiteboardChanged(WhiteboardSharingState s) { }
        public void AnnotationChanged(AnnotationSharingState s) { }
    }

    /// <summary>
    /// Scheduler (runs work inline), factories, drawing source and acceptors, wired into a
    /// StateMachineMeeting the way the server's App does it.
    /// </summary>
    class World : IWorkScheduler, IRemoteGuestFactory, IPresenterFactory, IFactory<IViewingInfo>, IFactory<IPresentingInfo>,
        IFactory<IRemoteHostInfo, IRemoteHost>, IFactory<IRemoteViewerInfo, IViewer>, IDrawingStatusSource,
        IInvitationAcceptor, IViewerAcceptor, IRejoinMeetingAcceptor
    {
        public readonly List<object> Released = new List<object>();
        public readonly Host Host = new Host();
        public readonly StateMachineMeeting Meeting;
        public Action<RemoteGuestFactoryResult, IRemoteGuest> GuestMade;
        public Action<PresenterFactoryResult, IPresenter> PresenterMade;

        /// <param name="host">the unit's own member; a Member by default</param>
        /// <param name="presentingInfo">makes the unit's presenting info; an Info by default</param>
        public World(IMeetingMember host = null, IFactory<IPresentingInfo> presentingInfo = null)
        {
            Meeting = new StateMachineMeeting(new StateDependencies(true, host ?? new Member("host"), this, this, this, presentingInfo ?? this, this, this, this, this), this, this, this);
        }

        public static MeetingMemberStatus Status(MeetingRoster roster, object id) => roster.Single(m => m.Id.Equals(id)).CurrentStatus;
        public void Invite(IRemoteHostInfo host) => InvitedToMeeting(host);

        public void Schedule(Action workToDo) => workToDo();
        public void RaiseEvent(Action evnt) => evnt();
        public void Make(IMeetingMember input, Action<RemoteGuestFactoryResult, IRemoteGuest> callback) => GuestMade = callback;
        public void Remake(IMeetingMember input, Action<RemoteGuestFactoryResult, IRemoteGuest> result) => GuestMade = result;
        public void Release(IRemoteGuest item) => Released.Add(item);
        public void Make(IViewingInfo input, Action<PresenterFactoryResult, IPresenter> makeCallback) => PresenterMade = makeCallback;
        public void Release(IPresenter item) => Released.Add(item);
        IViewingInfo IFactory<IViewingInfo>.Make() => new Info();
        IPresentingInfo IFactory<IPresentingInfo>.Make() => new Info();
        public IRemoteHost Make(IRemoteHostInfo source) => Host;
        public void Release(IRemoteHost item) => Released.Add(item);
        public IViewer Make(IRemoteViewerInfo source) => throw new NotSupportedException();
        public void Release(IViewer item) => Released.Add(item);

        public event Action<WhiteboardSharingState> WhiteboardStatusChanged = delegate { };
        public event Action<AnnotationSharingState> AnnotationStatusChanged = delegate { };
        public WhiteboardSharingState WhiteboardStatus => WhiteboardSharingState.Off;
        public AnnotationSharingState AnnotationStatus => AnnotationSharingState.Off;
        public event Action<IRemoteHostInfo> InvitedToMeeting = delegate { };
        public event Action<IRemoteViewerInfo> ViewerConnected = delegate { };
        public event Action<IRemoteHostInfo> RejoinMeeting = delegate { };
    }
}
