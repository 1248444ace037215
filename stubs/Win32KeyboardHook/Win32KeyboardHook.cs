// STAND-IN: the Windows low-level keyboard hook (user32 SetWindowsHookEx, WH_KEYBOARD_LL) has no
// counterpart under Mono/Linux. This class lets the code run: it keeps the callback between Start
// and Stop, and no key changes are ever reported.
using System;
using System.Windows.Forms;

namespace Calrevel.Sys.Keyboard.KeyboardHook
{
    public class Win32KeyboardHook : IKeyboardHook
    {
        private Func<Keys, bool, bool> _onKeyChanged;

        public void Start(Func<Keys, bool, bool> onKeyChanged)
        {
            _onKeyChanged = onKeyChanged;
        }

        public void Stop()
        {
            _onKeyChanged = null;
        }
    }
}
