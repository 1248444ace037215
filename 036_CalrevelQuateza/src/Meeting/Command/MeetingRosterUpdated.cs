/*
 * Command "MeetingRosterUpdated" whose Data is a list of RabbitMeetingMember entries.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.Meeting.Command
{
	public class MeetingRosterUpdated : CommandBase<List<RabbitMeetingMember>>
	{
		public MeetingRosterUpdated() : base( "MeetingRosterUpdated" ) { }
	}
}
