using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace Calrevel.Sys.Keyboard.KeyboardFilter
{
    /// <summary>
    /// Holds back every key except the pass-through keys until the password is typed (letters and
    /// digits, any case). Then the hook is stopped and the filter ends. The hook callback returns
    /// true for a key that is held back.
    /// </summary>
    public class PasswordKeyboardFilter : IKeyboardFilter
    {
        private readonly IKeyboardHook _keyboardHook;
        private readonly string _password;
        private readonly HashSet<Keys> _passThroughKeys;
        private readonly StringBuilder _typed = new StringBuilder();

        public PasswordKeyboardFilter(IKeyboardHook keyboardHook, string password, IEnumerable<Keys> passThroughKeys)
        {
            _keyboardHook = keyboardHook;
            _password = password.ToUpperInvariant();
            _passThroughKeys = new HashSet<Keys>(passThroughKeys);
        }

        public void StartFilter(Action filterEndedCallback)
        {
            _typed.Clear();
            _keyboardHook.Start((key, isDown) => OnKeyChanged(key, isDown, filterEndedCallback));
        }

        private bool OnKeyChanged(Keys key, bool isDown, Action filterEndedCallback)
        {
            if (_passThroughKeys.Contains(key))
            {
                return false;
            }

            if (isDown)
            {
                _typed.Append(ToChar(key));
                if (_typed.Length > _password.Length)
                {
                    _typed.Remove(0, _typed.Length - _password.Length);
                }

                if (_typed.ToString() == _password)
                {
                    _keyboardHook.Stop();
                    filterEndedCallback();
                }
            }

            return true;
        }

        private static char ToChar(Keys key)
        {
            if (key >= Keys.A && key <= Keys.Z) return (char) ('A' + (key - Keys.A));
            if (key >= Keys.D0 && key <= Keys.D9) return (char) ('0' + (key - Keys.D0));
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return (char) ('0' + (key - Keys.NumPad0));
            return '\0';
        }
    }
}
