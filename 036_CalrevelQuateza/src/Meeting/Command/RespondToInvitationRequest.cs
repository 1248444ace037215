/*
 * Command "RespondToInvitationRequest" whose Data is the InvitationResponse being sent back.
 */
using FENVAVEL.Meeting;

namespace Calrevel.Quateza.Meeting.Command
{
	public class RespondToInvitationRequest : CommandBase<InvitationResponse>
	{
		public RespondToInvitationRequest() : base( "RespondToInvitationRequest" ) { }
	}
}
