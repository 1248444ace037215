using System.ComponentModel;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Helpers for the results of the Native Wifi API.
    /// </summary>
    public static class WlanUtils
    {
        /// <summary>
        /// Throws a Win32Exception carrying the code when a Native Wifi call did not return ERROR_SUCCESS (0).
        /// </summary>
        public static void Throw_On_Win32_Error(uint win32ErrorCode)
        {
            if (win32ErrorCode != 0)
            {
                throw new Win32Exception((int)win32ErrorCode);
            }
        }
    }
}
