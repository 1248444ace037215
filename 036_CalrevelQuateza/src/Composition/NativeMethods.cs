/*
 * Exposes the kernel32 calls that load a library at run time, look up an exported function and
 * release the library. The handle that LoadLibrary returns is the one GetProcAddress and
 * FreeLibrary take.
 */
using System;
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Composition
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
