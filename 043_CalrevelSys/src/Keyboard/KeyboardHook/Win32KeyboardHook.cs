using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calrevel.Sys.Keyboard.KeyboardHook
{
    /// <summary>
    /// The user32 low-level keyboard hook (WH_KEYBOARD_LL). Every key change anywhere in the session is
    /// handed to the callback with the key and whether it went down; a key the callback returns true for
    /// is held back, any other goes on to the next hook. The hook is called on the thread that started
    /// it, which must run a message loop.
    /// </summary>
    public class Win32KeyboardHook : IKeyboardHook
    {
        #region Constants

        private const int WH_KEYBOARD_LL = 13;
        private const int HC_ACTION = 0;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        #endregion

        #region DLL Calls

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        #endregion

        private readonly LowLevelKeyboardProc _hookProc;
        private IntPtr _hookHandle = IntPtr.Zero;
        private Func<Keys, bool, bool> _onKeyChanged;

        public Win32KeyboardHook()
        {
            // Kept in a field: the native hook holds only a pointer to it.
            _hookProc = HookProc;
        }

        public void Start(Func<Keys, bool, bool> onKeyChanged)
        {
            _onKeyChanged = onKeyChanged;
            _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
        }

        public void Stop()
        {
            if (_hookHandle != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hookHandle);
                _hookHandle = IntPtr.Zero;
            }
            _onKeyChanged = null;
        }

        /// <summary>
        /// lParam points at a KBDLLHOOKSTRUCT, whose first field is the virtual-key code.
        /// </summary>
        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            Func<Keys, bool, bool> onKeyChanged = _onKeyChanged;
            if (nCode == HC_ACTION && onKeyChanged != null)
            {
                Keys key = (Keys)Marshal.ReadInt32(lParam);
                int message = wParam.ToInt32();
                bool isDown = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
                if (onKeyChanged(key, isDown))
                {
                    return new IntPtr(1);
                }
            }
            return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }
    }
}
