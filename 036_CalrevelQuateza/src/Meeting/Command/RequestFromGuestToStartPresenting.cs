/*
 * Command "RequestFromGuestToStartPresenting" carrying a RabbitViewingAndPresentingInfo as its
 * Data payload.
 */
using Calrevel.Quateza.Meeting.ViewingInfo;

namespace Calrevel.Quateza.Meeting.Command
{
	public class RequestFromGuestToStartPresenting : CommandBase<RabbitViewingAndPresentingInfo>
	{
		public RequestFromGuestToStartPresenting() : base( "RequestFromGuestToStartPresenting" ) { }
	}
}
