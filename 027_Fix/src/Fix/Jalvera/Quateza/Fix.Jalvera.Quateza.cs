using System;

namespace Fix.Jalvera.Quateza
{
    /// <summary>
    /// Output details for the display. Physical sizes are in millimetres and are held separately
    /// for outputs A and B.
    /// </summary>
    public class QuatezaOutputInfo
    {
        /// <summary>
        /// Number of Physical connectors
        /// </summary>
        public int OutputCount { get; set; }

        /// <summary>
        /// Physical Horizaontal Resolution
        /// </summary>
        public int HActive { get; set; }
        /// <summary>
        /// Physical Vertical Resolution
        /// </summary>
        public int VActive { get; set; }
        /// <summary>
        /// Refresh Rate
        /// </summary>
        public float RefreshRate { get; set; }
        /// <summary>
        /// Physical Aspect Ratio (Width or zero, and Height or zero)
        /// Output A ( Width / Height )
        /// </summary>
        public UInt16 APhysicalWidthMm { get; set; }
        /// <summary>
        /// A zero width or height means that size is unknown. Check both before dividing: for
        /// example, 527 by 296 mm gives an aspect ratio of about 1.78, while a zero height would
        /// divide by zero.
        /// </summary>
        public UInt16 APhysicalHeightMm { get; set; }
        //* Physical Aspect Ratio (Width or zero, and Height or zero)
        // * Output B ( Width / Height )
        public UInt16 BPhysicalWidthMm { get; set; }
        public UInt16 BPhysicalHeightMm { get; set; }
    }
}
