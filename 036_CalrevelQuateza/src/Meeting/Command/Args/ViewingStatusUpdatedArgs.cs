/*
 * Payload types. ViewingStatusUpdatedArgs pairs viewing info with a ViewingStatusState for
 * ViewingStatusUpdated, and RequestToStartPresentingResponse pairs a presenting response with
 * viewing info.
 */
using FENVAVEL.Meeting;
using Calrevel.Quateza.Meeting.ViewingInfo;

namespace Calrevel.Quateza.Meeting.Command.Args
{
	public class ViewingStatusUpdatedArgs
	{
		public RabbitViewingAndPresentingInfo ViewingInfo { get; set; }
		public ViewingStatusState State { get; set; }
	}	

	public class RequestToStartPresentingResponse
	{
		public PresentingRequestResponse Response { get; set; }
		public RabbitViewingAndPresentingInfo ViewingInfo { get; set; }
	}
}
