/*
 * Fixed sample data for a design-time meeting view. It holds five members, two pending join
 * requests and five remote sites, with the meeting marked as in progress. The member list covers
 * each role (one host, one presenter, the rest audience) and three response states (three
 * accepted, one not responded, one rejected). The remote sites repeat the members' names and
 * locations, though some spellings differ. The lists are plain List instances, so adding to them
 * after construction raises no collection notification.
 */
using System;
using System.Collections.Generic;

namespace Calrevel.Quateza.DesignData
{
    public class MeetingDesignDataVM
    {
        public bool IsMeetingInProgress { get; set; }
        /// <summary>
        /// Left false, like IsEditingMembers, so the view shows the plain in-progress state.
        /// </summary>
        public bool IsChoosingPresenter { get; set; }
        public bool IsEditingMembers { get; set; }

        /// <summary>
        /// Two members share the same Name with different locations, so a view telling members
        /// apart must use MemberID rather than Name.
        /// </summary>
        public List<MemberMockData> MeetingMembers { get; set; }
        public List<RequestMockData> MeetingRequests { get; set; }

        public List<RemoteSiteMockData> RemoteSites { get; set; }

        public MeetingDesignDataVM()
        {
            IsMeetingInProgress = true;
            MeetingMembers = new List<MemberMockData>();

            // MemberID comes from Guid.NewGuid, so IDs differ every time this view-model is built.
            MeetingMembers.Add(new MemberMockData()
                {
                    MemberID = Guid.NewGuid(),
                    Location = "Phoenix, AZ",
                    IpAddress = "192.168.1.5",
                    Name = "Harborline Corp",
                    Status = MeetingRequestResponseMock.Accepted,
                    CurrentMeetingRole = MeetingRoleMock.Host
                });

            MeetingMembers.Add(new MemberMockData()
                {
                    MemberID = Guid.NewGuid(),
                    Location = "Kitchener",
                    IpAddress = "192.168.1.7",
                    Name = "Lakeshore Media",
                    Status = MeetingRequestResponseMock.Accepted,
                    CurrentMeetingRole = MeetingRoleMock.Presenter
                });

            MeetingMembers.Add(new MemberMockData()
                {
                    MemberID = Guid.NewGuid(),
                    Location = "New York",
                    IpAddress = "10.42.57.21",
                    Name = "Sales support",
                    Status = MeetingRequestResponseMock.Accepted,
                    CurrentMeetingRole = MeetingRoleMock.Audience
                });

            MeetingMembers.Add(new MemberMockData()
            {
                MemberID = Guid.NewGuid(),
                Location = "Cypress, CA",
                IpAddress = "203.0.113.75",
                Name = "Lakeshore Media",
                Status = MeetingRequestResponseMock.NotResponded,
                CurrentMeetingRole = MeetingRoleMock.Audience
            });

            MeetingMembers.Add(new MemberMockData()
            {
                MemberID = Guid.NewGuid(),
                Location = "Washington",
                IpAddress = "203.0.113.42",
                Name = "Technical support",
                Status = MeetingRequestResponseMock.Rejected,
                CurrentMeetingRole= MeetingRoleMock.Audience
            });

            

            // The request senders set only Name and Location: MemberID stays Guid.Empty, IpAddress
            // stays null, and Status and role keep their enum defaults.
            MeetingRequests = new List<RequestMockData>();
            MeetingRequests.Add(new RequestMockData(new MemberMockData()
            {
                Name = "Redwood Studios",
                Location = "Culver City, CA",
            }));
            MeetingRequests.Add(new RequestMockData(new MemberMockData()
            {
                Name = "Sales Support",
                Location = "Sri Lanka",
            }));


            // Site locations here are shorter than the matching member locations, for example the
            // first site omits the state suffix its member carries.
            RemoteSites = new List<RemoteSiteMockData>();
            RemoteSites.Add(new RemoteSiteMockData()
                {
                     Name = "Harborline Corp",
                     Location = "Phoenix",
                });

            RemoteSites.Add(new RemoteSiteMockData()
            {
                Name = "Lakeshore Media",
                Location = "Kitchener",
            });

            RemoteSites.Add(new RemoteSiteMockData()
            {
                Name = "Sales support",
                Location = "New York",               
            });

            RemoteSites.Add(new RemoteSiteMockData()
            {
                Name = "Lakeshore Media",
                Location = "Cypress, CA",
            });

            RemoteSites.Add(new RemoteSiteMockData()
            {
                Name = "Technical Support",
                Location = "Washington",               
            });
        }
    }

    /// <summary>
    /// Plain data holder with no change notification, so edits after binding do not refresh the
    /// view.
    /// </summary>
    public class MemberMockData
    {
        public Guid MemberID { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public MeetingRequestResponseMock Status { get; set; }
        public MeetingRoleMock CurrentMeetingRole { get; set; }
    }

    public class RemoteSiteMockData
    {
        public string Name { get; set; }
        public string Location { get; set; }
    }

    /// <summary>
    /// Wraps the member who sent a join request; the sender is stored as given, including null.
    /// </summary>
    public class RequestMockData
    {
        public MemberMockData MeetingSender { get; set; }

        public RequestMockData(MemberMockData meetingSender)
        {
            MeetingSender = meetingSender;
        }
    }
}
