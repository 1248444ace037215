// Stands in for the native type 048's HidDevice is deleted through (Module1.deleteh takes a Timestamp*): an
// opaque block of native memory.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct Timestamp
{
	private long data;
}
