/*
 * Describes one composited window (position, size, transparency, source, clipping, border,
 * rotation and colour adjustments) as a fixed-layout record that can be compared field by field
 * and flattened to bytes. The colour values start from the defaults of a fresh RtspStreamSource.
 * Equals decides whether two descriptions differ, and pack() marshals the object into a byte array
 * whose layout follows the order of the properties below.
 */
using System;
using System.Runtime.InteropServices;
using FENVAVEL.Inputs;
using ValreTro.Common;

namespace Calrevel.Quateza.Composition
{
    /// <summary>
    /// Sequential layout with Pack = 1 makes pack() write the auto-property backing fields in
    /// declaration order with no padding between them, so reordering, adding or retyping a property
    /// changes the byte layout that any reader of the packed buffer expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WindowData
    {
        public int WindowX { get; set; }

        public int WindowY { get; set; }

        public int WindowWidth { get; set; }

        public int WindowHeight { get; set; }

        public byte WindowTransparency { get; set; }

        public DecoderSourceType SourceType { get; set; }

        public int SourceIndex { get; set; }

        public int SourceWidth { get; set; }

        public int SourceHeight { get; set; }

        public float SourceClipLeft { get; set; }

        public float SourceClipRight { get; set; }

        public float SourceClipTop { get; set; }

        public float SourceClipBottom { get; set; }

        public int WindowClipLeft { get; set; }

        public int WindowClipRight { get; set; }

        public int WindowClipTop { get; set; }

        public int WindowClipBottom { get; set; }

        public byte BorderThickness { get; set; }

        public byte BorderRed { get; set; }

        public byte BorderGreen { get; set; }

        public byte BorderBlue { get; set; }

        public int Rotation { get; set; }

        public double Brightness { get; set; }

        public double Contrast { get; set; }

        public double Hue { get; set; }

        public double Saturation { get; set; }

        public double Gamma { get; set; }

        public float BufferingIndicator { get; set; }

        /// <summary>
        /// The colour adjustments are seeded from a freshly built RtspStreamSource, so a new window
        /// takes that type's Brightness, Contrast, Hue, Saturation and Gamma. Every other property
        /// keeps its type default, such as 0 for numbers.
        /// </summary>
        public WindowData()
        {
            var defaultSource = new RtspStreamSource();
            Brightness = defaultSource.Brightness;
            Contrast = defaultSource.Contrast;
            Hue = defaultSource.Hue;
            Saturation = defaultSource.Saturation;
            Gamma = defaultSource.Gamma;
        }

        /// <summary>
        /// Returns false for null or any non-WindowData object, and otherwise compares the
        /// properties one by one, stopping at the first difference. BufferingIndicator is not part
        /// of the comparison, so two windows that differ only there count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is WindowData))
                return false;

            var w = (WindowData) obj;

            if (WindowX != w.WindowX) return false;
            if (WindowY != w.WindowY) return false;
            if (WindowWidth != w.WindowWidth) return false;
            if (WindowHeight != w.WindowHeight) return false;
            if (WindowTransparency != w.WindowTransparency) return false;
            if (SourceType != w.SourceType) return false;
            if (SourceIndex != w.SourceIndex) return false;
            if (SourceWidth != w.SourceWidth) return false;
            if (SourceHeight != w.SourceHeight) return false;
            if (SourceClipLeft != w.SourceClipLeft) return false;
            if (SourceClipRight != w.SourceClipRight) return false;
            if (SourceClipTop != w.SourceClipTop) return false;
            if (SourceClipBottom != w.SourceClipBottom) return false;
            if (WindowClipLeft != w.WindowClipLeft) return false;
            if (WindowClipRight != w.WindowClipRight) return false;
            if (WindowClipTop != w.WindowClipTop) return false;
            if (WindowClipBottom != w.WindowClipBottom) return false;
            if (BorderThickness != w.BorderThickness) return false;
            if (BorderRed != w.BorderRed) return false;
            if (BorderGreen != w.BorderGreen) return false;
            if (BorderBlue != w.BorderBlue) return false;
            if (Rotation != w.Rotation) return false;
            if (Brightness != w.Brightness) return false;
            if (Contrast != w.Contrast) return false;
            if (Hue != w.Hue) return false;
            if (Saturation != w.Saturation) return false;
            if (Gamma != w.Gamma) return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Copies the object into unmanaged memory sized by Marshal.SizeOf, copies that memory back
        /// into a managed array of the same size, and frees the unmanaged block before returning.
        /// </summary>
        public byte[] pack()
        {
            int rawsize = Marshal.SizeOf(this);
            byte[] rawdata = new byte[rawsize];
            IntPtr handle = Marshal.AllocHGlobal(rawsize);
            // StructureToPtr writes the fields into the unmanaged block using the layout that
            // StructLayout declares on the class.
            Marshal.StructureToPtr(this, handle, true);
            Marshal.Copy(handle, rawdata, 0, rawsize);
            Marshal.FreeHGlobal(handle);
            return rawdata;
        }
    }
}
