/*
 * Opaque 72-byte native object; Destroy passes its pointer, cast to Timestamp*, to
 * Module1.deleteh.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 72)]
internal unsafe struct HidDevice
{
    private long data;

    unsafe static public void Destroy(HidDevice* p)
    {
        Module1.deleteh((Timestamp*)p);
    }
}
