/*
 * Payload-free command named "JoinPresentation", sent by peers as a bare PeerPayload.
 */
namespace Calrevel.Quateza.Meeting.Command
{
	public class JoinPresentation : CommandBase
	{
		public JoinPresentation() : base( "JoinPresentation" ) { }
	}
}
