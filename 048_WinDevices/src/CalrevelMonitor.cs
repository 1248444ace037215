using System.Runtime.InteropServices;

/// <summary>
/// This is an opaque 920-byte native block that is handled only through pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 920)]
internal unsafe struct CalrevelMonitor
{
    private long data;

    /// <summary>
    /// Both pointers must refer to live CalrevelMonitor objects.
    /// </summary>
    unsafe static public void CopyFrom(CalrevelMonitor* destination, CalrevelMonitor* source)
    {
        Module1.CalrevelMonitor_Assign(destination, source);
    }

    unsafe static public void Destroy(CalrevelMonitor* p)
    {
        Module1.CalrevelMonitor_Destroy(p);
    }
}
