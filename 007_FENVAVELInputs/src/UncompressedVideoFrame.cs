/*
 * Describes raw image memory by pointer, pixel format, row stride and size, all fixed at
 * construction because the setters are private.
 */
using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// A video frame that can be used for image processing
	/// </summary>
	public class UncompressedVideoFrame
	{
		public IntPtr ImagePtr { get; private set; }
		public UbiPixelFormat ImageFormat { get; private set; }
		public int Stride { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }

		/// <summary>
		/// Stores the arguments as given without checks, and the memory at imagePtr is not copied.
		/// </summary>
		public UncompressedVideoFrame(IntPtr imagePtr, UbiPixelFormat imageFormat, int stride, int width, int height) {
			ImagePtr = imagePtr;
			ImageFormat = imageFormat;
			Stride = stride;
			Width = width;
			Height = height;
		}

		public override string ToString()
		{
			// Puts all five values on one line.
			return String.Format("Uncompressed Video Frame [Ptr: {0} Format: {1} {2}x{3} (stride {4})]", ImagePtr, ImageFormat, Width, Height, Stride);
		}
	}
}
