/*
 * Payload-free command named "LeftMeeting", sent by peers as a bare PeerPayload.
 */
namespace Calrevel.Quateza.Meeting.Command
{
	public class LeftMeeting : CommandBase
	{
		public LeftMeeting() : base( "LeftMeeting" ) { }
	}
}
