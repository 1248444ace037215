/*
 * Opaque fixed-size structs that managed code handles only through pointers or whole copies.
 * HidMgr's 40 bytes and MonitorMgr's 32 bytes equal the sizes that the wrapper classes allocate
 * for them.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 64)]
[CLSCompliant(false)]
public struct HidDeviceInfo
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct HidMgr
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct MonitorMgr
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct MonitorResolution
{
    private int data;
}
