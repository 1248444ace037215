/*
 * Pairs an input's Guid with a byte array of JPEG image data.
 */
using System;
namespace ConejoCore.Args
{
	public class InputImageThumbnailAvailableArgs
	{
		public Guid InputID
		{
			get;
			set;
		}

		public byte[] JpegImage
		{
			get;
			set;
		}
	}
}
