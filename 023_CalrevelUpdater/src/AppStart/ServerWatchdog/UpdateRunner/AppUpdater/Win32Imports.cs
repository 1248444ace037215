/*
 * Exposes kernel32's MoveFileEx through P/Invoke, marshalling both paths as ANSI strings; the int
 * carries MoveFileEx flags.
 */
using System.Runtime.InteropServices;

namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater
{
    public static class Win32Imports
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern bool MoveFileEx(string existingFileName, string newFileName, int deleteFlags);
    }
}
