namespace Calrevel.Common.Mtf
{
    /// <summary>
    /// Generates output timings from the VESA Coordinated Video Timings (CVT) formulas.
    /// </summary>
    public static class VesaFormats
    {
        /// <summary>
        /// Builds the CVT timing for an active size and rate. For an interlaced format the rate is
        /// the field rate, as elsewhere in this library (see Extensions.GetPixelClockInMhz).
        /// </summary>
        /// <param name="hActive">Active pixels per line; CVT rounds it down to a multiple of 8.</param>
        /// <param name="vActive">Active lines per frame.</param>
        /// <param name="interlaced">True for an interlaced timing.</param>
        /// <param name="frameRate">Vertical refresh rate in Hz.</param>
        /// <param name="useReducedBlanking">True for CVT reduced blanking, false for the standard
        /// (CRT) blanking.</param>
        public static VesaFormat GenerateVesaFormat(int hActive, int vActive, bool interlaced, float frameRate, bool useReducedBlanking)
        {
            return new VesaFormat(hActive, vActive, interlaced, frameRate, useReducedBlanking);
        }
    }
}
