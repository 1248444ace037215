/*
 * Collects the text of key presses into a buffer and hands the joined text to a callback when
 * Return is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Calrevel.Sys.Keyboard;

namespace Calrevel.Quateza.ServiceMode
{
    class KeyBuffer
    {
        private List<String> Buffer { get; set; }
        private readonly Func<String, bool> BufferComplete;

        public KeyBuffer(Func<String, bool> bufferComplete)
        {
            BufferComplete = bufferComplete;
            Buffer = new List<String>();
        }

        /// <summary>
        /// Events already marked handled are ignored. On Return, the callback's result decides
        /// whether the event is marked handled, and the buffer is cleared either way. Other keys
        /// append their formatted text unless it is empty.
        /// </summary>
        public void OnKeyDown(KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            if (e.Key == Key.Return)
            {
                var query = String.Join("", Buffer);

                e.Handled = BufferComplete.Invoke(query);

                Buffer.Clear();
            }
            else
            {
                var result = KeyFormatter.GetString(e.Key);

                if (result != String.Empty)
                {
                    Buffer.Add(result);
                }
            }
        }
    }
}
