/*
 * Command "RemoveFromMeeting" whose Data carries the EndMeetingReason for the removal.
 */
using FENVAVEL.Meeting;

namespace Calrevel.Quateza.Meeting.Command
{
	public class RemoveFromMeeting : CommandBase<EndMeetingReason>
	{
		public RemoveFromMeeting() : base( "RemoveFromMeeting" ) { }
	}
}
