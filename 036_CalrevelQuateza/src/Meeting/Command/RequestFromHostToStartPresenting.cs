/*
 * Payload-free command named "RequestFromHostToStartPresenting", sent without any Data.
 */
namespace Calrevel.Quateza.Meeting.Command
{
	public class RequestFromHostToStartPresenting : CommandBase
	{
		public RequestFromHostToStartPresenting() : base( "RequestFromHostToStartPresenting" ) { }
	}
}
