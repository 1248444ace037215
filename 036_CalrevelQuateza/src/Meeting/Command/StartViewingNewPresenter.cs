/*
 * Command "StartViewingNewPresenter" carrying a RabbitViewingAndPresentingInfo as its Data
 * payload.
 */
using Calrevel.Quateza.Meeting.ViewingInfo;

namespace Calrevel.Quateza.Meeting.Command
{
	public class StartViewingNewPresenter : CommandBase<RabbitViewingAndPresentingInfo>
	{
		public StartViewingNewPresenter() : base( "StartViewingNewPresenter" ) { }
	}
}
