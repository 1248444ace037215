/*
 * Carries a proposed new input resolution that is being stabilized.
 */
namespace ValreTro.Roles.Encoder.EventArguments
{
    using System;
    using System.Diagnostics.Contracts;


    public class ResolutionChangeEventArgs : EventArgs
    {
        const int minFramesToStabilizeResolutionChange = 150;

        public int SourceID { get; set; }

        public int DetectedHActive { get; set; }

        public int DetectedVActive { get; set; }

        /// <summary>
        /// UvioSource decrements this for each frame matching the pending resolution and commits on
        /// the 151st such frame after the first mismatch.
        /// </summary>
        public int StabilizeCount = ResolutionChangeEventArgs.minFramesToStabilizeResolutionChange;
    }
}
