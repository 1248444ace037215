/*
 * Reports a source's average interrupt interval in seconds, sent every hundredth odd-numbered
 * interrupt.
 */
namespace ValreTro.Roles.Encoder.EventArguments
{
    using System;
    using System.Diagnostics.Contracts;

    public class VideoOffsetInSecondsEventArgs : EventArgs
    {
        public int SourceID { get; set; }

        public double OffsetInSeconds { get; set; }
    }
}
