namespace Calrevel.Quateza.Meeting.RemoteGuest
{
    #region Using Directives

    using System;
    using System.Linq;

    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState;

    using Calrevel.Quateza.Meeting.Command.Args;
    using Calrevel.Quateza.Meeting.ViewingInfo;

    #endregion

    /// <summary>
    /// Host-side handle for one guest, over the guest's peer; the counterpart of RabbitRemoteHost
    /// on the guest's unit. A guest reached from outside the network (isExternal) is sent viewing
    /// info marked external, so it connects to the presenter's external address.
    /// </summary>
    public class RabbitRemoteGuest : IRemoteGuest
    {
        public event Action LeftMeeting = () => { };

        public event Action StoppedPresenting = () => { };

        public event Action<IViewingInfo, Action<PresentingRequestResponse>> RequestedToStartPresenting = (a, b) => { };

        public event Action<InvitationResponse> RespondedToInviteRequest = (a) => { };

        public event Action<ViewingStatus> ViewingStatusUpdated = (a) => { };

        public event Action Disconnected = () => { };

        private readonly IPeer _guest;
        private readonly bool _isExternal;

        public IPeer Peer => _guest;

        public RabbitRemoteGuest(IPeer peer, bool isExternal)
        {
            _guest = peer;
            _isExternal = isExternal;
        }

        /// <summary>
        /// Handlers are attached here rather than in the constructor, so events fire only after the
        /// caller has subscribed and called this.
        /// </summary>
        public void StartRaisingEvents()
        {
            // A dropped connection and an explicit Disconnect command both raise Disconnected.
            _guest.Disconnected += () => Disconnected();

            _guest.Register(new Command.Disconnect(), () => Disconnected());
            _guest.Register(new Command.LeftMeeting(), () => LeftMeeting());
            _guest.Register(new Command.StoppedPresenting(), () => StoppedPresenting());
            _guest.Register<InvitationResponse>(new Command.RespondToInvitationRequest(), r => RespondedToInviteRequest(r));
            _guest.Register<ViewingStatusUpdatedArgs>(new Command.ViewingStatusUpdated(),
                args => ViewingStatusUpdated(new ViewingStatus(args.ViewingInfo, args.State)));
            _guest.RegisterAndRespond<RabbitViewingAndPresentingInfo, PresentingRequestResponse>(new Command.RequestFromGuestToStartPresenting(),
                (info, respond) => RequestedToStartPresenting(info, respond));
        }

        public void RemoveFromMeeting(EndMeetingReason meetingRemovalReason)
        {
            _guest.Send(new Command.RemoveFromMeeting { Data = meetingRemovalReason });
        }

        public void RosterUpdated(MeetingRoster updatedMeetingRoster)
        {
            _guest.Send(new Command.MeetingRosterUpdated
            {
                Data = updatedMeetingRoster.OfType<RabbitMeetingMember>().ToList()
            });
        }

        public void ViewIxrinix(IViewingInfo newPresenter)
        {
            _guest.Send(new Command.StartViewingNewPresenter { Data = ForThisGuest(newPresenter as RabbitViewingAndPresentingInfo) });
        }

        public void RequestToGuestToStartPresenting(Action<PresentingRequestResponse, IViewingInfo> response)
        {
            _guest.Send<RequestToStartPresentingResponse>(new Command.RequestFromHostToStartPresenting(),
                r => response(r.Response, r.ViewingInfo));
        }

        public void Disconnect()
        {
            _guest.Send(new Command.Disconnect());
        }

        /// <summary>
        /// A copy marked with whether this guest is external; the original is shared with the
        /// other guests.
        /// </summary>
        private RabbitViewingAndPresentingInfo ForThisGuest(RabbitViewingAndPresentingInfo info)
        {
            if (info == null)
                return null;

            return new RabbitViewingAndPresentingInfo
            {
                ConnectionInfo = info.ConnectionInfo,
                NetworkSettings = info.NetworkSettings,
                IsExternal = _isExternal,
                NumberOfOutputs = info.NumberOfOutputs,
                PrimaryDisplay = info.PrimaryDisplay,
                IsWhiteboardOn = info.IsWhiteboardOn,
                RtspUsername = info.RtspUsername,
                RtspPassword = info.RtspPassword
            };
        }
    }
}
