/*
 * Command "ViewingStatusUpdated" whose Data is a ViewingStatusUpdatedArgs, holding viewing info
 * plus a state.
 */
using Calrevel.Quateza.Meeting.Command.Args;

namespace Calrevel.Quateza.Meeting.Command
{
	public class ViewingStatusUpdated : CommandBase<ViewingStatusUpdatedArgs>
	{		
		public ViewingStatusUpdated() : base("ViewingStatusUpdated") { }		
	}
}
