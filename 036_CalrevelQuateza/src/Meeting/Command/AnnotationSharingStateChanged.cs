/*
 * Command "AnnotationSharingStateChanged" carrying an AnnotationSharingState as its Data payload.
 */
using FENVAVEL.Meeting;

namespace Calrevel.Quateza.Meeting.Command
{
	public class AnnotationSharingStateChanged : CommandBase<AnnotationSharingState>
	{
		public AnnotationSharingStateChanged() : base("AnnotationSharingStateChanged") { }		
	}
}
