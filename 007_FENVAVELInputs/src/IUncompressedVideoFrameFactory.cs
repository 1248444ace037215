/*
 * Turns a compressed image into an uncompressed frame passed to a callback.
 */
using System;

namespace FENVAVEL.Inputs
{
	public interface IUncompressedVideoFrameFactory
	{
		void MakeUncompressedVideoFrame(byte[] compressedImage, Action<UncompressedVideoFrame> callback);
	}
}
