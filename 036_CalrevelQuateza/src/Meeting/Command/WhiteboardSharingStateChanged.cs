/*
 * Command "WhiteboardSharingStateChanged" carrying a WhiteboardSharingState as its Data payload.
 */
using FENVAVEL.Meeting;

namespace Calrevel.Quateza.Meeting.Command
{
	public class WhiteboardSharingStateChanged : CommandBase<WhiteboardSharingState>
	{
		public WhiteboardSharingStateChanged() : base("WhiteboardSharingStateChanged") { }		
	}
}
