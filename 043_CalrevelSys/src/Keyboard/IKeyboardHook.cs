/*
 * Starts a keyboard hook that passes keys and a flag to a bool-returning callback; Stop removes
 * it.
 */
using System;
using System.Windows.Forms;

namespace Calrevel.Sys.Keyboard
{
    public interface IKeyboardHook
    {
        void Start(Func<Keys, bool, bool> onKeyChanged);
        void Stop();
    }
}
