/*
 * Points handlers at one uncompressed frame in one of the source's two DMA buffers, which the
 * worker alternates between frame by frame.
 */
namespace ValreTro.Roles.Encoder.EventArguments
{
    using FENVAVEL.Inputs;
    using System;
    using System.Diagnostics.Contracts;


    public class SourceEncodeEventArgs : EventArgs
    {
        public int SourceID { get; set; }

        public IntPtr UncompressedImageDataPointer { get; set; }

        public int DataLength { get; set; }

        public UbiPixelFormat PixelDepth { get; set; }
    }
}
