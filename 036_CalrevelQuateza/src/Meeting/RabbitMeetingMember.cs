using System;
using FENVAVEL.Meeting;
using Fix.RemoteSite;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using MeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole;

namespace Calrevel.Quateza.Meeting
{
    /// <summary>
    /// Node version of IMeetingMember.
    /// </summary>
    public class RabbitMeetingMember : MeetingMember, IMeetingMember
    {
        // Current status is a combination of properties.
        // The bools are to account for membership roles that aren't included in the MeetingRequestResponse.
        private bool _isPresenting;
        private bool _isHosting;

        /// <summary>
        /// The member's Id.
        /// </summary>
        public object Id
        {
            get { return MemberID; }
        }

        /// <summary>
        /// The current member status.
        /// </summary>
        public MeetingMemberStatus CurrentStatus
        {
            get
            {
                // Hosting is checked before presenting, and both before Status, because Status
                // stays Accepted for all three roles and could not tell them apart on its own.
                if (_isHosting)
                    return MeetingMemberStatus.Hosting;
                if (_isPresenting)
                    return MeetingMemberStatus.Presenting;

                // Any Status outside these cases, including None, reads back as InvitationOpen.
                switch (Status)
                {
                    // Read back as FENVAVEL.Meeting sets them: an invited guest, one that declined or
                    // cannot take part, one the host lost.
                    case MeetingRequestResponse.Pending:
                        return MeetingMemberStatus.Inviting;
                    case MeetingRequestResponse.Rejected:
                        return MeetingMemberStatus.GuestGaveUp;
                    case MeetingRequestResponse.NotConnected:
                        return MeetingMemberStatus.HostGaveUp;
                    case MeetingRequestResponse.Accepted:
                        return MeetingMemberStatus.Viewing;
                    case MeetingRequestResponse.WaitingOnCsr:
                        return MeetingMemberStatus.WaitingOnCsr;
                    default:
                        return MeetingMemberStatus.InvitationOpen;
                }
            }
            set
            {
                // Reset the specific roles.
                _isPresenting = false;
                _isHosting = false;
                CurrentMeetingRole = MeetingRole.Viewer;

                switch (value)
                {
                    case MeetingMemberStatus.Hosting:
                    case MeetingMemberStatus.Present:
                        // Host is an accepted host and viewer.
                        _isHosting = true;
                        // Hosting and Presenting both store Accepted, so reading back after the
                        // flags are cleared gives Viewing; the flags alone keep the role.
                        Status = MeetingRequestResponse.Accepted;
                        CurrentMeetingRole = MeetingRole.Host;
                        break;
                    case MeetingMemberStatus.Presenting:
                        // Client is an accepted presenter and viewer.
                        _isPresenting = true;
                        Status = MeetingRequestResponse.Accepted;
                        CurrentMeetingRole = MeetingRole.Presenter;
                        break;
                    case MeetingMemberStatus.InvitationOpen:
                        Status = MeetingRequestResponse.None;
                        break;
                    case MeetingMemberStatus.Pending:
                    case MeetingMemberStatus.Inviting:
                        Status = MeetingRequestResponse.Pending;
                        break;
                    case MeetingMemberStatus.WaitingOnCsr:
                        Status = MeetingRequestResponse.WaitingOnCsr;
                        break;
                    case MeetingMemberStatus.Viewing:
                        Status = MeetingRequestResponse.Accepted;
                        break;
                    case MeetingMemberStatus.Rejected:
                    case MeetingMemberStatus.GuestGaveUp:
                    case MeetingMemberStatus.GuestIncompatible:
                        Status = MeetingRequestResponse.Rejected;
                        break;
                    case MeetingMemberStatus.HostGaveUp:
                        Status = MeetingRequestResponse.NotConnected;
                        // A value not listed here leaves Status unchanged while the roles above
                        // have already been reset to Viewer.
                        break;
                }
            }
        }

        /// <summary>
        /// The default constructor is provided for easier serialization and deserialization.
        /// </summary>
        public RabbitMeetingMember()
        {
        }

        /// <summary>
        /// Copy from an Quateza MeetingMember.
        /// </summary>
        public RabbitMeetingMember(MeetingMember meetingMember)
        {
            // Copying through CopyIn gives a separate instance, so a copy keeps the base member
            // data but starts with both role flags false.
            CopyIn(meetingMember);
        }

        public RabbitMeetingMember(RemoteSite remoteSite)
        {
            // The remote site is first turned into a MeetingMember and then copied in, the same
            // way as the copy constructor.
            CopyIn(FromRemoteSite(remoteSite));
        }

        /// <summary>
        /// Make a copy of this instance.
        /// </summary>
        public IMeetingMember Copy()
        {
            // The role flags are carried over so a hosting or presenting member keeps its status.
            var copy = new RabbitMeetingMember(this);
            copy._isHosting = _isHosting;
            copy._isPresenting = _isPresenting;
            return copy;
        }

        public override string ToString()
        {
            return String.Format("{0}{1} ({2})", Name, ConnectionInfo, CurrentStatus);
        }
    }
}
