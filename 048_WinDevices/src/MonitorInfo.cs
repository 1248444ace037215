/*
 * Public opaque 264-byte struct whose contents stay hidden from managed callers.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 264)]
[CLSCompliant(false)]
unsafe public struct MonitorInfo
{
    private int data;
}
