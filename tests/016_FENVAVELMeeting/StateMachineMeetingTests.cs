using System;
using System.Collections.Generic;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;
using FENVAVEL.Meeting.MembershipState.SharingState;
using Xunit;

namespace Tests.Meeting
{
    public class StateMachineMeetingTests
    {
        private readonly World _w = new World();
        private readonly Guest _guest = new Guest();
        private MeetingRoster _roster;
        private EndMeetingReason? _ended;

        public StateMachineMeetingTests()
        {
            _w.Meeting.MeetingRosterUpdated += r => _roster = r;
            _w.Meeting.MeetingEnded += r => _ended = r;
        }

        private void HostWithGuestAnswering(InvitationResponse answer)
        {
            _w.Meeting.StartMeeting(new MeetingRoster(new[] { new Member("g") }));
            Assert.Equal(MeetingMemberStatus.Inviting, World.Status(_roster, "g"));
            _w.GuestMade(RemoteGuestFactoryResult.Made, _guest);
            _guest.Respond(answer);
        }

        [Fact]
        public void Host_invites_guest_who_accepts_and_presents_until_host_ends_meeting()
        {
            var roles = new List<MeetingRole>();
            IViewingInfo viewing = null;
            _w.Meeting.MeetingRoleUpdated += roles.Add;
            _w.Meeting.ViewingStarting += v => viewing = v;
            var presenter = new Presenter();
            var guestInfo = new Info();

            HostWithGuestAnswering(InvitationResponse.Accept);
            Assert.Equal(MeetingMemberStatus.Viewing, World.Status(_roster, "g"));
            Assert.NotNull(_guest.Viewing); // sent to view the host

            _w.Meeting.ChangePresenter(new Member("g"));
            _guest.PresentRequest(PresentingRequestResponse.Accept, guestInfo);
            _w.PresenterMade(PresenterFactoryResult.Made, presenter);
            presenter.Connect(CheckPresentingConnectionResult.Successful);
            Assert.Equal(MeetingMemberStatus.Presenting, World.Status(_roster, "g"));
            Assert.True(presenter.Joined);
            Assert.Same(guestInfo, viewing);

            _w.Meeting.EndMeeting();
            Assert.Equal(EndMeetingReason.MeetingEndedByHost, _ended);
            Assert.Equal(EndMeetingReason.MeetingEndedByHost, _guest.Removed);
            Assert.Equal(new[] { MeetingRole.Host, MeetingRole.None }, roles.ToArray());
            Assert.Contains(_guest, _w.Released);
            Assert.Contains(presenter, _w.Released);
        }

        [Fact]
        public void Guest_rejecting_invitation_is_listed_as_gave_up_and_released()
        {
            HostWithGuestAnswering(InvitationResponse.RejectUserCancelled);
            Assert.Equal(MeetingMemberStatus.GuestGaveUp, World.Status(_roster, "g"));
            Assert.Contains(_guest, _w.Released);
            Assert.IsType<HostMembershipState>(_w.Meeting.CurrentMembershipState);
        }

        [Fact]
        public void Host_losing_the_presenters_stream_ends_meeting()
        {
            HostWithGuestAnswering(InvitationResponse.Accept);
            _w.Meeting.ViewingStatusUpdated(new ViewingStatus(_guest.Viewing, ViewingStatusState.DisconnectedFromPresenter));
            Assert.Equal(EndMeetingReason.PresenterConnectionFailed, _ended);
            Assert.IsType<NoMembershipState>(_w.Meeting.CurrentMembershipState);
        }

        [Fact]
        public void A_lost_stream_before_any_guest_views_leaves_the_host_meeting_running()
        {
            _w.Meeting.StartMeeting(new MeetingRoster(new[] { new Member("g") }));
            _w.Meeting.ViewingStatusUpdated(new ViewingStatus(new Info(), ViewingStatusState.DisconnectedFromPresenter));
            Assert.Null(_ended);
            Assert.IsType<HostMembershipState>(_w.Meeting.CurrentMembershipState);
        }

        private Action<InvitationResponse> InvitedByHost()
        {
            Action<InvitationResponse> answer = null;
            _w.Meeting.HostInvitedUsToMeeting += (host, a) => answer = a;
            _w.Invite(new Info());
            return answer;
        }

        [Fact]
        public void Accepted_invitation_makes_us_guest_until_host_removes_us()
        {
            InvitedByHost()(InvitationResponse.Accept);
            Assert.IsType<GuestMembershipState>(_w.Meeting.CurrentMembershipState);
            Assert.Equal(new[] { InvitationResponse.Accept }, _w.Host.Responses.ToArray());

            _w.Host.Remove(EndMeetingReason.RemovedByHost);
            Assert.Equal(EndMeetingReason.RemovedByHost, _ended);
            Assert.IsType<NoMembershipState>(_w.Meeting.CurrentMembershipState);
            Assert.Contains(_w.Host, _w.Released);
        }

        [Fact]
        public void Rejected_invitation_answers_host_and_stays_out_of_meeting()
        {
            InvitedByHost()(InvitationResponse.RejectUserCancelled);
            Assert.Equal(new[] { InvitationResponse.RejectUserCancelled }, _w.Host.Responses.ToArray());
            Assert.Contains(_w.Host, _w.Released);
            Assert.IsType<NoMembershipState>(_w.Meeting.CurrentMembershipState);
            Assert.Null(_ended);
        }
    }
}
