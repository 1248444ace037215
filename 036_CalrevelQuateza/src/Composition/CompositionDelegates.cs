/*
 * Declares the callback signatures the composition code uses for background load failures,
 * thumbnails, composited frames, video play reports, decoded frame IDs and source resolutions.
 */
using System;

namespace Calrevel.Quateza.Composition
{
    public delegate void BackgroundLoadFailureHandler(object sender, string backgroundFileName);
    public delegate void InputImageThumbnailAvailableHandler(object sender, Guid inputID, byte[] jpgImageData);
    public delegate void ThumbnailImageAvailableHandler(object sender, byte[] jpgImageData);
    /// <summary>
    /// Passes one DMA buffer with two offsets, the pixel format and the active size, so a handler
    /// can find both outputs in that one buffer.
    /// </summary>
    public delegate void CompositedImageFrameAvailableHandler(object sender, Calrevel.IO.PCIe.DMAMemory outputPtr, int output0Offset, int output1Offset, FENVAVEL.Inputs.UbiPixelFormat imageDataFormat, int outputHActive, int outputVActive, int doDMA);
    public delegate void VideoPlayReportHandler(int channel, IntPtr reportData);
    public delegate void DecodedFrameID(int sourceIndex, UInt32 frameID);
    public delegate void ReportSourceResolutionPointer(int sourceIndex, UInt32 width, UInt32 height);
}
