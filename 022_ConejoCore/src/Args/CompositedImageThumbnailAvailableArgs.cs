/*
 * Holds a byte array payload as one settable property.
 */
namespace ConejoCore.Args
{
	public class CompositedImageThumbnailAvailableArgs
	{
		public byte[] payloadToSend
		{
			get;
			set;
		}
	}
}
