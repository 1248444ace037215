/*
 * Lists the address book's remote sites and marks the ones that are currently members of the
 * meeting. It raises RemoteSitesChanged whenever the book is updated, the meeting ends or the
 * roster changes, so that listeners can call GetRemoteSites again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fix.RemoteSite;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;


namespace Calrevel.Quateza.Common
{
    public class RemoteSiteSource : IRemoteSiteSource
    {
        private readonly IIxrinixMeeting _ixrinixMeeting;
        private readonly IIxrinixAddressBookManager _addressBookManager;

        /// <summary>
        /// Starts with an empty handler, so the forwarding lambdas below can raise it without a
        /// null check.
        /// </summary>
        public event Action RemoteSitesChanged = () => { };

        public RemoteSiteSource(IIxrinixMeeting ixrinixMeeting, IIxrinixAddressBookManager addressBookManager)
        {
            _ixrinixMeeting = ixrinixMeeting;
            _addressBookManager = addressBookManager;

            _addressBookManager.BookUpdated += b => RemoteSitesChanged();
            _ixrinixMeeting.MeetingEnded += r => RemoteSitesChanged();
            _ixrinixMeeting.MeetingRosterUpdated += r => RemoteSitesChanged();
        }

        public List<RemoteSite> GetRemoteSites()
        {
            var remoteSites = _addressBookManager.Book.GetRemoteSites();
            var members = _ixrinixMeeting.Members;
            // A site is selected when its ID equals some member's MemberID. This code only sets
            // the flag to true and never clears it; other sites keep whatever value the book
            // returned.
            foreach (var remoteSite in remoteSites.Where(remoteSite => members.Any(m => remoteSite.ID.Equals(m.MemberID))))
                remoteSite.IsSelected = true;

            return remoteSites;
        }
    }
}
