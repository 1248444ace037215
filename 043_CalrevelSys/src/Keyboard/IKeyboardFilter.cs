/*
 * Starts keyboard filtering and calls back once the filter has ended.
 */
using System;

namespace Calrevel.Sys.Keyboard
{
    public interface IKeyboardFilter
    {
        void StartFilter(Action filterEndedCallback);
    }
}
