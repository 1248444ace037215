/*
 * Carries an encode status for one source; the detected resolution fields are nullable, and
 * UvioSource raises it without setting them.
 */
namespace ValreTro.Roles.Encoder.EventArguments
{
    using ValreTro.Common;
    using System;
    using System.Diagnostics.Contracts;

    public class EncodeOperationStatusEventArgs : EventArgs
    {
        public int SourceID { get; set; }
        public UbiEncodeOperationStatus OperationStatus { get; set; }
        public int? DetectedHActive { get; set; }
        public int? DetectedVActive { get; set; }
    }
}
