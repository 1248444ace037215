using System;
using System.Collections.Generic;
using System.Linq;
using Calrevel.Quateza.Meeting;
using Calrevel.Quateza.Meeting.ViewingInfo;
using ConejoCore.ServerCommands;
using FENVAVEL.Meeting;
using FENVAVEL.Meeting.MembershipState;
using FENVAVEL.Meeting.MembershipState.SharingState;
using Fix.RemoteSite;
using Tests.Meeting;
using Xunit;
using MeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole;

namespace Tests.Quateza
{
    /// <summary>
    /// The server's meeting (IxrinixMeeting) over 017's state machine, whose remote units are the
    /// fakes of the 016 tests; the unit's own member and stream info are the server's types.
    /// </summary>
    public class IxrinixMeetingTests
    {
        private sealed class StreamInfoFactory : IFactory<IPresentingInfo>
        {
            public IPresentingInfo Make() => new RabbitViewingAndPresentingInfo { RtspPassword = "our-stream" };
        }

        private readonly World _world = new World(new RabbitMeetingMember { Name = "Our room" }, new StreamInfoFactory());
        private readonly IxrinixMeeting _meeting;

        public IxrinixMeetingTests()
        {
            _meeting = new IxrinixMeeting(true, _world.Meeting, null);
            _meeting.Start();
            _meeting.SetAutoAcceptMeetingRequests(true);
        }

        [Fact]
        public void AViewingGuestIsInTheMeetingAndAsksToPresent()
        {
            var roles = new List<MeetingRole>();
            _meeting.MeetingRoleChanged += roles.Add;
            _world.Invite(new Handshake { IxrinixName = "Host room" });
            _world.Host.Roster(new MeetingRoster(new[] { new RabbitMeetingMember { Name = "Host room", CurrentStatus = MeetingMemberStatus.Hosting },
                new RabbitMeetingMember { Name = "Our room", CurrentStatus = MeetingMemberStatus.Viewing } }));
            _world.Host.View(new RabbitViewingAndPresentingInfo());
            var presenter = new Presenter();
            _world.PresenterMade(PresenterFactoryResult.Made, presenter);
            presenter.Connect(CheckPresentingConnectionResult.Successful);

            Assert.Equal(new[] { MeetingRole.Guest }, roles.ToArray());
            Assert.Equal(MeetingRole.Guest, GetCurrentMeetingRole.Execute(_meeting, null).Response);
            Assert.True(_meeting.InMeeting);
            _meeting.RequestToHostToStartPresenting();
            Assert.NotNull(_world.Host.AskedToPresent);
        }

        [Fact]
        public void AGuestThatPresentsReadsPresenterUntilItViewsAgain()
        {
            var roles = new List<MeetingRole>();
            _meeting.MeetingRoleChanged += roles.Add;
            _world.Invite(new Handshake { IxrinixName = "Host room" });
            Assert.Equal(new[] { InvitationResponse.Accept }, _world.Host.Responses.ToArray());

            _world.Host.AskToPresent((response, stream) => Assert.Equal(PresentingRequestResponse.Accept, response));

            Assert.Equal(MeetingRole.Presenter, GetCurrentMeetingRole.Execute(_meeting, null).Response);
            Assert.Equal(MeetingRole.Presenter, roles.Last());

            _world.Host.View(new RabbitViewingAndPresentingInfo());
            Assert.Equal(MeetingRole.Guest, roles.Last());
        }

        [Fact]
        public void AGuestThatDeclinesReadsAsDeclinedOnTheHost()
        {
            var guest = new Guest();
            Assert.True(_meeting.StartMeeting(new List<RemoteSite> { new RemoteSite { ID = Guid.NewGuid(), Name = "Guest room" } }));
            _world.GuestMade(RemoteGuestFactoryResult.Made, guest);
            guest.Respond(InvitationResponse.RejectUserCancelled);

            var members = _meeting.Members;
            Assert.Equal(new[] { MeetingRole.Host, MeetingRole.Viewer }, members.Select(m => m.CurrentMeetingRole).ToArray());
            Assert.Equal(MeetingRequestResponse.Rejected, members[1].Status);
        }
    }
}
