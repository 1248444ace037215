using System;
using static ValreTro.Threading.ActiveObject;

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// Result of one RGB/RGBA to NV12 conversion: the converter's NV12 buffer and its size, and the
    /// conversion times, filled in only on the conversion that reports statistics.
    /// </summary>
    public class RGBXToNV12ConverterResult : CommandResult
    {
        public IntPtr NV12ImageDataPointer { get; set; }
        public int NV12DesktopBmpSize { get; set; }
        public double AvgConversionTimeInMS { get; set; }
        public double MinConversionTimeInMS { get; set; }
        public double MaxConversionTimeInMS { get; set; }
    }
}
