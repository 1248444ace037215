using System;
using System.Linq;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Quateza.Meeting;
using Calrevel.Quateza.Meeting.Peer;
using Calrevel.Quateza.Meeting.Presenter;
using Calrevel.Quateza.Meeting.RemoteGuest;
using Calrevel.Quateza.Meeting.RemoteHost;
using Calrevel.Quateza.Meeting.Viewer;
using Calrevel.Quateza.Meeting.ViewingInfo;
using ConejoCore;
using FENVAVEL.Meeting;
using Xunit;

namespace Tests.Quateza
{
    /// <summary>
    /// The host's and the guest's handles for each other, over peers on the broker. A broker has
    /// one direct server queue, so the two units' peers share one DirectServer here, each sending
    /// through its own DirectClient.
    /// </summary>
    public class MeetingTests
    {
        private static void Wait(ManualResetEvent arrived)
        {
            Assert.True(arrived.WaitOne(10000));
        }

        [Fact]
        public void HostAndGuestGoThroughInviteAcceptPresentAndEnd()
        {
            using (var server = new Server())
            {
                var directServer = new DirectServer(server.Connection, server.ModelFactory, new QueueingConsumerFactory(), Server.MaxQueued);
                var hostClient = new DirectClient(server.Connection, server.ModelFactory);
                var guestClient = new DirectClient(server.Connection, server.ModelFactory);
                directServer.Start();
                hostClient.Startup();
                guestClient.Startup();
                try
                {
                    var meetingId = Guid.NewGuid().ToString("N");
                    var guest = new RabbitRemoteGuest(new DirectClientDirectPeer(hostClient, meetingId, directServer), false);
                    var host = new RabbitRemoteHost(new DirectClientDirectPeer(guestClient, meetingId, directServer));

                    InvitationResponse? answer = null;
                    MeetingRoster roster = null;
                    IViewingInfo viewing = null;
                    EndMeetingReason? removed = null;
                    var answered = new ManualResetEvent(false);
                    var rosterArrived = new ManualResetEvent(false);
                    var viewingArrived = new ManualResetEvent(false);
                    var presentingAnswered = new ManualResetEvent(false);
                    var removedArrived = new ManualResetEvent(false);
                    var left = new ManualResetEvent(false);
                    guest.RespondedToInviteRequest += r => { answer = r; answered.Set(); };
                    guest.LeftMeeting += () => left.Set();
                    host.MeetingRosterUpdated += r => { roster = r; rosterArrived.Set(); };
                    host.StartViewingNewPresenter += v => { viewing = v; viewingArrived.Set(); };
                    host.HostRequestsUsToStartPresenting += respond => respond(PresentingRequestResponse.Accept, new RabbitViewingAndPresentingInfo
                    {
                        ConnectionInfo = new ConnectionInfo("10.0.0.2", 5671, true), RtspUsername = "root", RtspPassword = "guest-stream"
                    });
                    host.RemovedFromMeeting += r => { removed = r; removedArrived.Set(); };
                    guest.StartRaisingEvents();
                    host.StartRaisingEvents();

                    // The invited guest accepts, and the host sends it the roster and its own stream.
                    host.RespondToMeetingRequest(InvitationResponse.Accept);
                    Wait(answered);
                    Assert.Equal(InvitationResponse.Accept, answer);
                    guest.RosterUpdated(new MeetingRoster(new IMeetingMember[]
                    {
                        new RabbitMeetingMember { Name = "Host room", CurrentStatus = MeetingMemberStatus.Hosting },
                        new RabbitMeetingMember { Name = "Guest room", CurrentStatus = MeetingMemberStatus.Viewing }
                    }));
                    Wait(rosterArrived);
                    Assert.Equal(new[] { MeetingMemberStatus.Hosting, MeetingMemberStatus.Viewing }, roster.Select(m => m.CurrentStatus).ToArray());
                    guest.ViewIxrinix(new RabbitViewingAndPresentingInfo { ConnectionInfo = new ConnectionInfo("10.0.0.1", 5671, true), RtspPassword = "host-stream", IsExternal = true });
                    Wait(viewingArrived);
                    Assert.Equal("host-stream", ((RabbitViewingAndPresentingInfo)viewing).RtspPassword);
                    Assert.False(((RabbitViewingAndPresentingInfo)viewing).IsExternal);

                    // The host asks the guest to present; the guest accepts with its stream.
                    PresentingRequestResponse? presentingAnswer = null;
                    IViewingInfo guestStream = null;
                    guest.RequestToGuestToStartPresenting((r, info) => { presentingAnswer = r; guestStream = info; presentingAnswered.Set(); });
                    Wait(presentingAnswered);
                    Assert.Equal(PresentingRequestResponse.Accept, presentingAnswer);
                    Assert.Equal("guest-stream", ((RabbitViewingAndPresentingInfo)guestStream).RtspPassword);

                    // The host ends the meeting, and the guest leaves.
                    guest.RemoveFromMeeting(EndMeetingReason.MeetingEndedByHost);
                    Wait(removedArrived);
                    Assert.Equal(EndMeetingReason.MeetingEndedByHost, removed);
                    host.LeavingMeeting();
                    Wait(left);
                }
                finally
                {
                    guestClient.Shutdown();
                    hostClient.Shutdown();
                    directServer.Stop();
                }
            }
        }

        [Fact]
        public void AViewerJoinsThePresenterAndSharesItsWhiteboardState()
        {
            using (var server = new Server())
            {
                var directServer = new DirectServer(server.Connection, server.ModelFactory, new QueueingConsumerFactory(), Server.MaxQueued);
                var presenterClient = new DirectClient(server.Connection, server.ModelFactory);
                var viewerClient = new DirectClient(server.Connection, server.ModelFactory);
                directServer.Start();
                presenterClient.Startup();
                viewerClient.Startup();
                try
                {
                    var connectionId = Guid.NewGuid().ToString("N");
                    var viewer = new RabbitViewer(new DirectClientDirectPeer(presenterClient, connectionId, directServer));
                    var presenter = new RabbitPresenter(new DirectClientDirectPeer(viewerClient, connectionId, directServer));
                    var joined = new ManualResetEvent(false);
                    var connected = new ManualResetEvent(false);
                    var whiteboardArrived = new ManualResetEvent(false);
                    CheckPresentingConnectionResult? result = null;
                    WhiteboardSharingState? whiteboard = null;
                    viewer.Join += () => joined.Set();
                    presenter.ConnectionResult += r => { result = r; connected.Set(); };
                    viewer.WhiteboardChanged += s => { whiteboard = s; whiteboardArrived.Set(); };
                    viewer.StartRaisingEvents();
                    presenter.StartRaisingEvents();

                    presenter.Join();
                    Wait(joined);
                    viewer.ConnectionResult(CheckPresentingConnectionResult.Successful);
                    Wait(connected);
                    Assert.Equal(CheckPresentingConnectionResult.Successful, result);
                    // Both ends listen on this command's name; on the shared server the presenter's
                    // side (registered first) gets it, which is the direction sent here.
                    presenter.WhiteboardChanged(WhiteboardSharingState.On);
                    Wait(whiteboardArrived);
                    Assert.Equal(WhiteboardSharingState.On, whiteboard);
                }
                finally
                {
                    viewerClient.Shutdown();
                    presenterClient.Shutdown();
                    directServer.Stop();
                }
            }
        }
    }
}
