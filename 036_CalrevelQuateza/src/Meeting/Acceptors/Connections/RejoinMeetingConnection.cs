/*
 * Connection subtype that passes the fixed name "RejoinMeeting" to its base.
 */
namespace Calrevel.Quateza.Meeting.Acceptors.Connections
{
	public class RejoinMeetingConnection : Connection
	{
		public RejoinMeetingConnection() : base("RejoinMeeting") { }
	}
}
