namespace Calrevel.Quateza.Meeting.RemoteHost
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState;

    using Calrevel.Quateza.Meeting.Command.Args;
    using Calrevel.Quateza.Meeting.ViewingInfo;

    #endregion

    /// <summary>
    /// Guest-side handle for the meeting host, over the host's peer; the counterpart of
    /// RabbitRemoteGuest on the host's unit.
    /// </summary>
    public class RabbitRemoteHost : IRemoteHost
    {
        public event Action<EndMeetingReason> RemovedFromMeeting = (a) => { };

        public event Action<Action<PresentingRequestResponse, IViewingInfo>> HostRequestsUsToStartPresenting = (a) => { };

        public event Action<MeetingRoster> MeetingRosterUpdated = (a) => { };

        public event Action<IViewingInfo> StartViewingNewPresenter = (a) => { };

        public event Action Disconnected = () => { };

        private readonly IPeer _host;

        public IPeer Host => _host;

        public RabbitRemoteHost(IPeer peer)
        {
            _host = peer;
        }

        /// <summary>
        /// Handlers are attached here rather than in the constructor, so events fire only after the
        /// caller has subscribed and called this.
        /// </summary>
        public void StartRaisingEvents()
        {
            // A dropped connection and an explicit Disconnect command both raise Disconnected.
            _host.Disconnected += () => Disconnected();

            _host.Register(new Command.Disconnect(), () => Disconnected());
            _host.Register<EndMeetingReason>(new Command.RemoveFromMeeting(), r => RemovedFromMeeting(r));
            _host.Register<List<RabbitMeetingMember>>(new Command.MeetingRosterUpdated(),
                members => MeetingRosterUpdated(new MeetingRoster(members.Cast<IMeetingMember>())));
            _host.Register<RabbitViewingAndPresentingInfo>(new Command.StartViewingNewPresenter(), info => StartViewingNewPresenter(info));
            _host.RegisterAndRespond<RequestToStartPresentingResponse>(new Command.RequestFromHostToStartPresenting(),
                respond => HostRequestsUsToStartPresenting((response, viewingInfo) =>
                    respond(new RequestToStartPresentingResponse
                    {
                        Response = response,
                        ViewingInfo = viewingInfo as RabbitViewingAndPresentingInfo
                    })));
        }

        public void RespondToMeetingRequest(InvitationResponse response)
        {
            _host.Send(new Command.RespondToInvitationRequest { Data = response });
        }

        public void RequestToHostForUsToStartPresenting(IViewingInfo viewingInfo, Action<PresentingRequestResponse> response)
        {
            _host.Send<RabbitViewingAndPresentingInfo, PresentingRequestResponse>(
                new Command.RequestFromGuestToStartPresenting { Data = viewingInfo as RabbitViewingAndPresentingInfo }, response);
        }

        public void StopPresenting()
        {
            _host.Send(new Command.StoppedPresenting());
        }

        public void LeavingMeeting()
        {
            _host.Send(new Command.LeftMeeting());
        }

        public void ViewingStatusUpdated(ViewingStatus viewingStatus)
        {
            _host.Send(new Command.ViewingStatusUpdated
            {
                Data = new ViewingStatusUpdatedArgs
                {
                    ViewingInfo = viewingStatus.ViewingInfo as RabbitViewingAndPresentingInfo,
                    State = viewingStatus.State
                }
            });
        }

        public void Disconnect()
        {
            _host.Send(new Command.Disconnect());
        }
    }
}
