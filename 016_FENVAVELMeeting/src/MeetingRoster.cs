/*
 * A list of meeting members, fixed when the roster is built, that can be enumerated, printed and
 * compared. Enumeration, the text form and equality all read the same private list. Two rosters
 * are equal when their counts match and each member here has a member in the other with an equal
 * Id and the same status. Order does not matter, so {A Viewing, B Present} equals {B Present, A
 * Viewing}.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVAVEL.Meeting
{
    public class MeetingRoster: IEnumerable<IMeetingMember>
    {
        private readonly List<IMeetingMember> _meetingMembers;

        public MeetingRoster(IEnumerable<IMeetingMember> initialMembers)
        {
            // ToList copies the sequence, so later changes to the caller's collection do not reach
            // the roster, and a null argument throws.
            _meetingMembers = initialMembers.ToList();
        }

        public IEnumerator<IMeetingMember> GetEnumerator()
        {
            return _meetingMembers.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format("MeetingRoster: {0} members, {1}",
                _meetingMembers.Count, string.Join(", ", _meetingMembers.Select(m => m.ToString())));
        }

        public override bool Equals(object obj)
        {
            var other = obj as MeetingRoster;

            if (other == null) return false;

            if (_meetingMembers.Count != other._meetingMembers.Count) return false;

            // Ids are compared with object.Equals, so boxed numeric Ids match by value.
            return _meetingMembers.All(meetingMember =>
                other.Any(o => o.Id.Equals(meetingMember.Id) && o.CurrentStatus == meetingMember.CurrentStatus));
        }

        public override int GetHashCode()
        {
            // Equals ignores order and matches members one way only, so the member count is the
            // value that equal rosters are sure to share.
            return _meetingMembers.Count;
        }
    }
}
