/*
 * Command "CheckPresentingConnection" whose Data is a CheckPresentingConnectionResult.
 */
using FENVAVEL.Meeting;

namespace Calrevel.Quateza.Meeting.Command
{
	public class CheckPresentingConnection : CommandBase<CheckPresentingConnectionResult>
	{
		public CheckPresentingConnection() : base( "CheckPresentingConnection" ) { }
	}
}
