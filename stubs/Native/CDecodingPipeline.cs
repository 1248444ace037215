// Stands in for the native decode pipeline (CDecodingPipeline, 031); nothing in the repo drives it.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct CDecodingPipeline
{
}
